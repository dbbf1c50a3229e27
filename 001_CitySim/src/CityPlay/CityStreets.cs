// Skeleton: members only; issue 8 writes the body.
using UnityEngine;

namespace CitySim.CityPlay
{
    public sealed class CityStreets : MonoBehaviour
    {
        public struct Corners
        {
            public float Nw, Ne, Sw, Se;
        }

        public struct KeepClear
        {
            public Vector2 O, F, L;
            public float U0, U1, S0, S1;
        }

        public struct Stats
        {
            public int RoadTiles, Chunks, TrisSurface, TrisDetail, TrisLamps, Lamps, TrisPools, Trees, DrawCallsSurface, DrawCallsLamps;
        }

        public static string[] BandNames;

        public bool On { get; private set; }

        public void SetOn(bool on) { throw new System.NotImplementedException(); }
        public void Draw(Camera cam, Camera only) { throw new System.NotImplementedException(); }
        public bool Handles(int tile) { throw new System.NotImplementedException(); }
        public float GroundAt(float wx, float wz) { throw new System.NotImplementedException(); }
        public bool PavementTop(float wx, float wz, out float top) { throw new System.NotImplementedException(); }
        public bool SetKeepClear(int tile, KeepClear? sector) { throw new System.NotImplementedException(); }
        public void ForceBand(int x0, int y0, int x1, int y1, int band) { throw new System.NotImplementedException(); }
        public void ForcePower(int x0, int y0, int x1, int y1, bool powered) { throw new System.NotImplementedException(); }
        public void ClearForced() { throw new System.NotImplementedException(); }
        public Stats Count() { throw new System.NotImplementedException(); }
        public string LandValueSpread() { throw new System.NotImplementedException(); }
        public static float Plane(Corners co, byte side, float x, float y) { throw new System.NotImplementedException(); }
        public static float PlaneAuto(Corners co, float u, float v) { throw new System.NotImplementedException(); }
    }
}
