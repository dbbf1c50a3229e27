using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    // Cloud shadows cast through a directional-light cookie.
    //
    // The cookie is baked once from tileable value noise and scrolls with the wind.
    public sealed class CloudShadows : MonoBehaviour
    {
        public Light Sun;
        public float CoverKm = 12f;
        // Per minute, along and across the wind.
        public Vector2 WindKmPerMin = new Vector2(0.35f, 0.12f);
        // How much of the sky the noise pattern covers.
        public float Coverage = 0.42f;
        // Width of the ramp from clear sky to cloud.
        public float Softness = 0.35f;

        Texture2D _cookie;
        Vector2 _offset;

        // Builds the cookie on demand.
        public void Build()
        {
            const int Size = 512;
            // Repeat wrap lets the scroll offset grow past 1 without a seam; R8 stores one
            // channel, so only the shared grey value counts.
            var cookie = new Texture2D(Size, Size, TextureFormat.R8, true, true) { name = "CloudCookie", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            _cookie = cookie;
            var pixels = new Color32[Size * Size];
            float period = 3f;
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float u = x / (float)Size, v = y / (float)Size;
                float sum = 0f, amp = 0.5f, f = period;
                // Five octaves at periods 3, 6, 12, 24 and 48, with weights 0.5 down to 0.03125.
                // Each period fits the texture a whole number of times, so the sum tiles.
                for (int o = 0; o < 5; o++)
                {
                    sum += amp * Tileable(u * f, v * f, f);
                    amp *= 0.5f;
                    f *= 2f;
                }
                // Higher coverage means more of the sky reads as cloud.
                float clouded = Mathf.SmoothStep(0f, 1f, (sum - (0.62f - Coverage * 0.3f)) / Softness);
                // Clear sky is fully lit; the densest cloud still lets 45% of the light through.
                byte lit = (byte)Mathf.RoundToInt(255f * (1f - clouded * 0.55f));
                pixels[y * Size + x] = new Color32(lit, lit, lit, lit);
            }
            _cookie.SetPixels32(pixels);
            // Rebuilds the mip chain that trilinear filtering reads.
            _cookie.Apply(true, false);
            Sun.cookie = _cookie;
            // 12 km gives a size of 750; Update divides by 16 the same way, so offset and size
            // share units.
            Sun.cookieSize = CoverKm * 1000f / 16f;

            var data = Sun.GetComponent<UniversalAdditionalLightData>();
            if (data == null) data = Sun.gameObject.AddComponent<UniversalAdditionalLightData>();
            data.lightCookieSize = new Vector2(Sun.cookieSize, Sun.cookieSize);
        }

        // Perlin that tiles over `period` by blending the four neighbouring tiles, so the
        // cookie wraps on all four edges and the wind scroll can run forever.
        static float Tileable(float x, float y, float period)
        {
            float a = Mathf.PerlinNoise(x, y);
            float b = Mathf.PerlinNoise(x - period, y);
            float c = Mathf.PerlinNoise(x, y - period);
            float d = Mathf.PerlinNoise(x - period, y - period);
            float fx = x / period - Mathf.Floor(x / period), fy = y / period - Mathf.Floor(y / period);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        void Update()
        {
            if (Sun == null) return;
            // Scroll the cookie with the wind.
            _offset += WindKmPerMin * (Time.deltaTime / 60f) * 1000f / 16f;
            var data = Sun.GetComponent<UniversalAdditionalLightData>();
            // Dividing by cookieSize gives cookie widths: at 0.35 km/min and size 750 that is
            // about 0.029 per minute.
            if (data != null) data.lightCookieOffset = _offset / Sun.cookieSize;
        }
    }
}
