// Skeleton: members only; issue 9 writes the body.
using UnityEngine;

namespace CitySim.CityPlay
{
    public sealed class CityApartments : MonoBehaviour
    {
        public static bool Disabled;
        public static int PlotOverride;

        public bool Active;
        public int Count;
        public readonly int[] Census = new int[4];
        public int DrawCalls;

        public Vector3 DenseSpot() { throw new System.NotImplementedException(); }
        public string Summary() { throw new System.NotImplementedException(); }
        public void SetMixedStates() { throw new System.NotImplementedException(); }
        public void SetAllStates(float abandoned, float powered) { throw new System.NotImplementedException(); }
        public void Draw(Camera cam, Camera only) { throw new System.NotImplementedException(); }
        public bool PickTile(Ray ray, out int x, out int y, out float distance) { throw new System.NotImplementedException(); }
    }
}
