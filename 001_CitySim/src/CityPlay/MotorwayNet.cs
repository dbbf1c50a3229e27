// Skeleton: members only; issue 8 writes the body.
using UnityEngine;

namespace CitySim.CityPlay
{
    public sealed class MotorwayNet
    {
        public static Vector2[] BH;
        public static Vector2[] BL;

        public bool Junction;
        public bool Bend;
        public int Contacts;

        public static MotorwayNet Get(int blockMask, int blockContacts) { throw new System.NotImplementedException(); }
        public static void ClearCache() { throw new System.NotImplementedException(); }
        public static string Audit() { throw new System.NotImplementedException(); }
        public static bool FaceTile(int cell, int side) { throw new System.NotImplementedException(); }
        public bool Has(int side) { throw new System.NotImplementedException(); }
        public bool Allowed(int cell, int din, int dout, int lane, bool fromRamp, bool toRamp) { throw new System.NotImplementedException(); }
        public object Get(int cell, int din, int dout, int lane) { throw new System.NotImplementedException(); }
        public int LanesAt(int cell, int din, bool fromRamp) { throw new System.NotImplementedException(); }
        public Vector2[] PathFor(int cell, int din, int dout, int lane, bool inRamp, bool outRamp) { throw new System.NotImplementedException(); }
        public bool CanEnterFromRamp(int cell, int din) { throw new System.NotImplementedException(); }
        public void CellRates(float[] in12, float[] out16) { throw new System.NotImplementedException(); }
    }
}
