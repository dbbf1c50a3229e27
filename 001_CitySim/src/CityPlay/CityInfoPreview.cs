// Skeleton: members only; issue 7 writes the body.
using UnityEngine;
using CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    public sealed class CityInfoPreview : MonoBehaviour
    {
        public RenderTexture Texture;

        public void Init(CityGame g, CityRenderer r, CityDayNight dayNight) { throw new System.NotImplementedException(); }
        public void Show(int x, int y) { throw new System.NotImplementedException(); }
        public void Tick() { throw new System.NotImplementedException(); }
        public void Hide() { throw new System.NotImplementedException(); }
        public static void Footprint(CityMap m, int x, int y, out int ox, out int oy, out int w, out int h) { throw new System.NotImplementedException(); }
    }
}
