using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    // Fits the main light's shadow distance and shadow map size to what the camera can see.
    public static class ShadowFit
    {
        public const int HighMap = 4096, LowMap = 2048;
        const float LegacyDistance = 900f;   // shadow distance while the fit is off
        static float _regionDistance = -1f;  // the asset's own value, taken once
        static readonly int NoStreetShadowId = Shader.PropertyToID("_CitySimNoStreetShadow");
        public static bool Enabled = true;   // off = one cascade, low map, fixed distance
        static bool _low;
        static int _lastMap;

        // false: the asset's own distance as it is.
        // true:  the visible ground's far reach, re-fit each frame and capped by the asset's distance.
        public static bool Tight = false;

        public static void Quality(UniversalRenderPipelineAsset asset, bool low)
        {
            _low = low;
            _regionDistance = asset.shadowDistance;
            // With the fit off, the low map is used whatever the quality.
            SetMap(asset, Enabled ? low ? LowMap : HighMap : LowMap);
        }

        static void SetMap(UniversalRenderPipelineAsset asset, int size)
        {
            if (asset.mainLightShadowmapResolution != size) asset.mainLightShadowmapResolution = size;
            _lastMap = size;
        }

        static UniversalRenderPipelineAsset Asset =>
            UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

        // Ground distance to the far edge of the view. When the view's upper edge is 2 degrees or less
        // below the horizon the view reaches the horizon and the distance is unbounded.
        public static float FarGroundDistance(float fieldOfView, float pitchDeg, float dist)
        {
            // Angle of the view's upper edge below the horizon, in degrees.
            float sunAbove = pitchDeg - fieldOfView * 0.5f; // upper view edge below the horizon
            // dist·sin(pitch) is the camera height, and dividing by the sine of the edge angle
            // gives the slant reach. Example: fov 60, pitch 45, dist 100 gives an edge of 15°, so
            // 70.7 / 0.259 ≈ 273. The 2° cutoff avoids the sine's blow-up near the horizon.
            return sunAbove <= 2f ? float.PositiveInfinity
                : dist * Mathf.Sin(pitchDeg * Mathf.Deg2Rad) / Mathf.Sin(sunAbove * Mathf.Deg2Rad);
        }

        // Slack above the measured far ground distance.
        const float Margin = 1.12f;
        const float Extra = 24f;
        const float MinDistance = 40f;

        public static float CityDistance(float fieldOfView, float pitchDeg, float dist, float limit)
        {
            float far = FarGroundDistance(fieldOfView, pitchDeg, dist);
            // Continuing the example: 273 × 1.12 + 24 ≈ 330, then clamped to 40..limit. An
            // unbounded reach takes limit.
            return Mathf.Clamp(float.IsInfinity(far) ? limit : far * Margin + Extra, MinDistance, limit);
        }

        // "limit" is the asset's own shadow distance, never the value this fit writes back into it.
        public static void Apply(Camera cam, float dist, float pitchDeg)
        {
            var asset = Asset;
            if (asset == null || cam == null) return;
            // Taken only while unset, so the distance this method writes back is never read as the
            // limit.
            if (_regionDistance < 0f) _regionDistance = asset.shadowDistance;

            Shader.SetGlobalFloat(NoStreetShadowId, Enabled ? 0f : 1f);

            if (!Enabled)
            {
                asset.shadowDistance = LegacyDistance;
                asset.shadowCascadeCount = 1;
                if (_lastMap != LowMap) SetMap(asset, LowMap);
                return;
            }
            if (_lastMap != (_low ? LowMap : HighMap)) SetMap(asset, _low ? LowMap : HighMap);

            float d = Tight ? CityDistance(cam.fieldOfView, pitchDeg, dist, _regionDistance) : _regionDistance;
            // Written only on change, so an unchanged view leaves the asset untouched.
            if (!Mathf.Approximately(asset.shadowDistance, d)) asset.shadowDistance = d;
        }

        // Caster margin from the sun's altitude: wide for a low sun, narrow for a high one.
        public static float CasterMargin()
        {
            var sun = RenderSettings.sun;
            if (sun == null || !Enabled) return 4f;
            float s = -sun.transform.forward.y; // sin(sun altitude)
            if (s <= 0.05f) return 16f;
            // tan is sin/cos of the altitude, and the floor keeps the root positive with the sun
            // overhead. Example: 30° gives 2.5 / 0.577 ≈ 4.3. The cap of 16 is reached near 9°,
            // and below about 3° (s ≤ 0.05) 16 is returned directly.
            float tan = s / Mathf.Sqrt(Mathf.Max(0.0001f, 1f - s * s));
            return Mathf.Clamp(2.5f / tan, 4f, 16f);
        }

        // Puts the asset's own shadow distance back.
        public static void Restore()
        {
            var asset = Asset;
            // Nothing to restore until a distance has been taken.
            if (asset == null || _regionDistance < 0f) return;
            asset.shadowDistance = _regionDistance;
        }
    }

    // Logs steps that took longer than 4 ms, while enabled.
    public static class Stall
    {
        public static bool Enabled;
        static float _at;
        public static void Begin() { _at = Time.realtimeSinceStartup; }

        public static string Phase = "";
        public static void Mark(string what)
        {
            if (!Enabled) return;
            float now = Time.realtimeSinceStartup;
            // Measured from the previous Mark or Begin, so each Mark reports only its own step.
            float ms = (now - _at) * 1000f;
            _at = now;
            if (ms > 4f) Debug.Log("STALL: " + what + " " + ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms");
        }
    }
}
