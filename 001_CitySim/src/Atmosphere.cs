/*
 * Sets up the scene's look in one call: a directional sun with cloud shadows, a tuned copy of the
 * sky material, trilight ambient and exponential fog, camera anti-aliasing, and a global
 * post-processing volume. Everything goes through Unity's global RenderSettings and URP camera
 * data, so it applies to the whole scene.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    // A sun, a real sky, fog, and a colour grade, so the scene reads as a
    // place instead of a test rig.
    public static class Atmosphere
    {
        /// <summary>
        /// Each call creates two new GameObjects, "Sun" and "Post Processing", and returns the sun
        /// light.
        /// </summary>
        public static Light Build(Camera cam)
        {
            var sunGo = new GameObject("Sun");
            var sun = sunGo.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = new Color(1f, 0.94f, 0.80f);
            sun.intensity = 1.7f;
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = 0.82f;
            sunGo.transform.rotation = Quaternion.Euler(38f, -40f, 0f);
            RenderSettings.sun = sun;
            // Sun is assigned before Build is called on the cloud shadow component.
            var cs = sunGo.AddComponent<CloudShadows>();
            cs.Sun = sun; cs.Build();

            // Brighter than the stock day skybox, so far buildings do not sink
            // into a dull sky.
            var mat = Resources.Load<Material>("Materials/Sky");
            // If the material is missing, the current skybox is kept, and the camera still clears
            // to it.
            if (mat != null)
            {
                // The loaded material is copied so these property changes do not alter the shared
                // Resources asset.
                var m = new Material(mat); m.name = "Sky (runtime)";
                m.SetFloat("_AtmosphereThickness", 0.8f);
                m.SetFloat("_SunSize", 0.04f);
                m.SetFloat("_SunSizeConvergence", 6f);
                m.SetFloat("_Exposure", 1.1f);
                m.SetColor("_SkyTint", new Color(0.46f, 0.50f, 0.58f));
                m.SetColor("_GroundColor", new Color(0.70f, 0.78f, 0.84f));
                RenderSettings.skybox = m;
            }
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.50f, 0.62f, 0.80f);
            RenderSettings.ambientEquatorColor = new Color(0.50f, 0.55f, 0.55f);
            RenderSettings.ambientGroundColor = new Color(0.26f, 0.28f, 0.24f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = new Color(0.64f, 0.76f, 0.90f);
            // Exponential fog keeps exp(-density × distance) of the scene colour: at 1000 units
            // exp(-0.11) ≈ 0.90, so about 10% fog; at 10000 units about 67% fog.
            RenderSettings.fogDensity = 0.00011f;

            cam.clearFlags = CameraClearFlags.Skybox;
            cam.allowMSAA = true;
            var data = cam.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            // SMAA smooths edges analytically in post-processing.
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.High;
            data.stopNaN = true;

            var go = new GameObject("Post Processing");
            var vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            // The profile is created in memory and never saved; it is attached to the volume at
            // the end.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var tone = profile.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.ACES);
            var bloom = profile.Add<Bloom>(true);
            bloom.threshold.Override(1.0f);
            bloom.intensity.Override(0.35f);
            bloom.scatter.Override(0.6f);
            var cc = profile.Add<ColorAdjustments>(true);
            // URP rates saturation and contrast from -100 to 100, so these are mild boosts.
            cc.saturation.Override(10f);
            cc.contrast.Override(14f);
            cc.postExposure.Override(0.10f);
            var wb = profile.Add<LiftGammaGain>(true);
            wb.gamma.Override(new Vector4(1f, 1f, 1.02f, -0.02f)); // slightly cooler, slightly darker midtones
            // Gain raises red and lowers blue slightly, warming the highlights, while w = 0 leaves
            // overall gain unchanged.
            wb.gain.Override(new Vector4(1.02f, 1f, 0.97f, 0f));
            var vig = profile.Add<Vignette>(true);
            vig.intensity.Override(0.22f);
            vig.smoothness.Override(0.6f);
            vol.sharedProfile = profile;

            return sun;
        }
    }
}
