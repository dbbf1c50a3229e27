using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Day and night lighting read from the simulated clock. The sun crosses the sky
    /// between 06:30 and 20:00 and the moon takes the other hours. Both move in 0.75 degree
    /// steps.</summary>
    public sealed class CityDayNight : MonoBehaviour
    {
        private CityGame _g;
        private Light _sun;
        private Material _sky;
        private Quaternion _sunRot;
        private float _sunIntensity;
        private Color _sunColor;
        private static readonly int TintId = Shader.PropertyToID("_CityTint");
        private static readonly int LampId = Shader.PropertyToID("_CityLamp");

        /// <summary>Night-lamp strength 0..1.</summary>
        public static float Lamp { get; private set; }

        /// <summary>Lamp strength for an hour. It ramps up from 19:15 to 20:30 and down
        /// from 05:45 to 07:15.</summary>
        public static float LampAt(float hour)
        {
            // The noon split keeps each ramp in its own half of the day. 12:00 gives 0 from both
            // sides, and any hour before 05:45 gives 1. At 19.875, halfway up the evening ramp,
            // SmoothStep gives 0.5.
            return hour >= 12f
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(19.25f, 20.5f, hour))
                : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5.75f, 7.25f, hour));
        }


        /// <summary>
        /// Every lamp change goes through here, so Lamp, the shader global and the buildings always
        /// hold the same value.
        /// </summary>
        private static void SetLamp(float v)
        {
            Lamp = v;
            Shader.SetGlobalFloat(LampId, v);
            // Compiled buildings keep their own lamp amount per mesh section, so the same wash
            // reaches every house too.
            CitySim.Buildings.BuildingLighting.Set(v, AllGroups);
        }

        /// <summary>
        /// One weight per building group, all 1, handed to BuildingLighting.Set with the lamp
        /// value.
        /// </summary>
        private static readonly float[] AllGroups = new float[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
        private static readonly Color MoonColour = new Color(0.76f, 0.86f, 1f);
        private static readonly Color FillColour = new Color(0.9f, 0.93f, 1f);
        private Color _ambSky, _ambEq, _ambGround;
        private float _exposure, _sunSize;
        private bool _have;
        private LightShadows _shadows;
        /// <summary>Sunrise and sunset as hours.</summary>
        private const float SunriseHour = 6.5f, SunsetHour = 20f;
        /// <summary>The sun and the moon move in steps of this many degrees.</summary>
        private const float SunStepDeg = 0.75f;
        /// <summary>The lowest combined sun and sky light. The fill colour makes up any
        /// shortfall below it.</summary>
        private const float HandoverFloor = 1.4f;
        /// <summary>Divides the shortfall below <see cref="HandoverFloor"/> into the fill amount.</summary>
        private const float FillGain = 1.5f;
        /// <summary>The sun's own gain in daylight.</summary>
        private const float SunGain = 1.2f;

        /// <summary>Takes the scene's sun, skybox and ambient colours as the daylight baseline
        /// and starts following the game's clock.</summary>
        public void Init(CityGame g)
        {
            _g = g;
            _sun = RenderSettings.sun;
            _sky = RenderSettings.skybox;
            if (_sun != null)
            {
                // This is the baseline Restore puts back. Without a sun there is no light to move.
                _sunRot = _sun.transform.rotation;
                _sunIntensity = _sun.intensity;
                _sunColor = _sun.color;
                _shadows = _sun.shadows;
            }
            _ambSky = RenderSettings.ambientSkyColor;
            _ambEq = RenderSettings.ambientEquatorColor;
            _ambGround = RenderSettings.ambientGroundColor;
            if (_sky != null && _sky.HasProperty("_Exposure"))
                _exposure = _sky.GetFloat("_Exposure");
            if (_sky != null && _sky.HasProperty("_SunSize"))
                _sunSize = _sky.GetFloat("_SunSize");
            _have = true;
            // Neutral tint and lamps off until the first Apply.
            Shader.SetGlobalColor(TintId, Color.white);
            SetLamp(0f);
        }

        private void LateUpdate() { Apply(); }

        public void Apply()
        {
            // Only Init sets _have, so nothing is touched before Init runs.
            if (!_have || _g == null || _g.Sim == null) return;
            // While disabled, the baseline is written back every frame.
            if (!Enabled) { Restore(); return; }
            float h = _g.Hour;
            bool day = h >= SunriseHour && h < SunsetHour;
            float phase, dip;
            if (day)
            {
                // Goes from 0 at sunrise to 1 at sunset over 13.5 hours. 13:15 gives 0.5.
                phase = (h - SunriseHour) / (SunsetHour - SunriseHour);
                dip = 68f;
            }
            else
            {
                // Night wraps past midnight. 02:00 counts as 26:00, so phase is (26 - 20) / 10.5 =
                // 0.571.
                float clock = h < SunriseHour ? h + 24f : h;
                phase = (clock - SunsetHour) / (24f + SunriseHour - SunsetHour);
                dip = 56f;
            }
            // Height above the horizon, in steps up the arc and back down.
            float sinE = Mathf.Sin(Mathf.PI * Mathf.Clamp01(phase));
            // Never below 4 degrees. It peaks at dip (68 by day, 56 by night) at mid-arc.
            float elevation = 4f + (dip - 4f) * sinE;
            // Moves from east (90) to west (270) across each span, snapped to whole steps.
            float azimuth = Mathf.Round((90f + 180f * phase) / SunStepDeg) * SunStepDeg * Mathf.Deg2Rad;
            float elevRad = Mathf.Round(elevation / SunStepDeg) * SunStepDeg * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(
                Mathf.Sin(azimuth) * Mathf.Cos(elevRad),
                Mathf.Sin(elevRad),
                Mathf.Cos(azimuth) * Mathf.Cos(elevRad));

            // 0 at sunrise and sunset, rising to 1 within the first and last 0.75 hours.
            float halfDay = day ? (SunsetHour - SunriseHour) * 0.5f : (24f - (SunsetHour - SunriseHour)) * 0.5f;
            // Min(phase, 1 - phase) times the span length is the hours to the nearer end. Dividing
            // by 0.75 makes it reach 1 at 0.75 hours.
            float speed = Mathf.Clamp01(Mathf.Min(phase, 1f - phase) * halfDay * 2f / SunStepDeg);
            // A smoothstep, flat at both ends: 0.375 hours in gives 0.5.
            speed = speed * speed * (3f - 2f * speed);

            if (_sun != null)
            {
                // The light points from dir towards the ground.
                _sun.transform.rotation = Quaternion.LookRotation(-dir, Vector3.up);
                if (day)
                {
                    // Warmth is 1 at 4 degrees and 0 from 34 degrees up. The colour moves at most
                    // 75% of the way to orange.
                    float warmth = 1f - Mathf.Clamp01((elevation - 4f) / 30f);
                    _sun.color = Color.Lerp(_sunColor, new Color(1.0f, 0.62f, 0.38f), warmth * 0.75f);
                    _sun.intensity = _sunIntensity * Mathf.Lerp(0.5f, 1f, speed);
                }
                else
                {
                    _sun.color = MoonColour;
                    // The moon's strength is fixed, not scaled from the scene's sun.
                    _sun.intensity = 1.25f * Mathf.Lerp(0.55f, 1f, speed);
                }
                _sun.shadows = day ? LightShadows.Soft : LightShadows.None;
            }

            float k = day ? Mathf.Lerp(0.85f, 1f, speed) : 1f;
            Color moonBlue = new Color(0.8f, 0.9f, 1.1f);
            Color oSky = _ambSky * k * (day ? Color.white : moonBlue);
            Color oEq = _ambEq * k * (day ? Color.white : moonBlue);
            // Direct light on the ground is intensity times the sine of elevation times the
            // colour's luma. Intensity 1 at 30 degrees in white gives 0.5, and 0.6 by day.
            float lum = (_sun != null
                ? _sun.intensity
                    * Mathf.Sin(elevation * Mathf.Deg2Rad)
                    * (0.299f * _sun.color.r + 0.587f * _sun.color.g + 0.114f * _sun.color.b)
                    * (day ? SunGain : 1f)
                : 0f);
            float oSkyL = (oSky.r + oSky.g + oSky.b) / 3f;
            // The fill tops light up to HandoverFloor. With lum 0.6 and sky 0.35 the shortfall is
            // 0.45, giving 0.3 fill. The ground colour gets no fill.
            float nFill = Mathf.Max(0f, HandoverFloor - (lum + oSkyL)) / FillGain;
            RenderSettings.ambientSkyColor = oSky + FillColour * nFill;
            RenderSettings.ambientEquatorColor = oEq + FillColour * nFill;
            RenderSettings.ambientGroundColor = _ambGround * k;
            if (_sky != null && _sky.HasProperty("_Exposure"))
                _sky.SetFloat("_Exposure", day ? Mathf.Lerp(0.85f, _exposure, speed) : 0.85f);
            if (_sky != null && _sky.HasProperty("_SunSize"))
                _sky.SetFloat("_SunSize", day ? _sunSize : _sunSize * 2.2f);

            Shader.SetGlobalColor(TintId, day ? Color.Lerp(new Color(0.84f, 0.86f, 0.94f), Color.white, speed) : new Color(0.8f, 0.87f, 1f));
            float lamp = LampAt(h);
            SetLamp(lamp);
        }

        /// <summary>Runs a render under the scene's original lighting, then reapplies the
        /// lighting for the current hour.</summary>
        public void RenderInDaylight(System.Action render)
        {
            // Before Init there is no baseline to restore.
            if (!_have) { render(); return; }
            Restore();
            // The finally block reapplies the hour even if render throws.
            try { render(); }
            finally { Apply(); }
        }

        private void Restore()
        {
            if (_sun != null)
            {
                _sun.transform.rotation = _sunRot;
                _sun.intensity = _sunIntensity;
                _sun.color = _sunColor;
                _sun.shadows = _shadows;
            }
            RenderSettings.ambientSkyColor = _ambSky;
            RenderSettings.ambientEquatorColor = _ambEq;
            RenderSettings.ambientGroundColor = _ambGround;
            if (_sky != null && _sky.HasProperty("_Exposure"))
                _sky.SetFloat("_Exposure", _exposure);
            if (_sky != null && _sky.HasProperty("_SunSize"))
                _sky.SetFloat("_SunSize", _sunSize);
            Shader.SetGlobalColor(TintId, Color.white);
            SetLamp(0f);
        }


        /// <summary>
        /// RenderSettings and the skybox material outlive this component, so the baseline is put
        /// back when it goes.
        /// </summary>
        private void OnDestroy() { if (_have) Restore(); }
        /// <summary>Turns the day/night lighting off and restores the scene's own lighting.</summary>
        public bool Enabled = true;
    }
}
