using System;

namespace CitySim.CityPlay {
    /// <summary>An opening in a house face toward a street: the house tile, its grid cell, the opening's
    /// extent, the street it faces and the face's bottom line.</summary>
    public sealed class RecessOpening {
        public int HouseX, HouseY;
        public int Gi, Gj;
        public float X0, X1, Z0, Z1;
        public int StreetX, StreetY;
        public int Dir;
        public float U0, U1;
        public float FaceBottomY, FaceBottomY1;

        /// <summary>True when the other opening is the same one, its measures equal within a small tolerance.</summary>
        public bool SameAs(RecessOpening o) {
            // Integers must match exactly and floats must be within Near. A null opening is never
            // the same.
            return o != null && HouseX == o.HouseX && HouseY == o.HouseY && Gi == o.Gi && Gj == o.Gj
                && StreetX == o.StreetX && StreetY == o.StreetY && Dir == o.Dir
                && Near(X0, o.X0) && Near(X1, o.X1) && Near(Z0, o.Z0) && Near(Z1, o.Z1)
                && Near(U0, o.U0) && Near(U1, o.U1)
                && Near(FaceBottomY, o.FaceBottomY) && Near(FaceBottomY1, o.FaceBottomY1);
        }

        /// <summary>
        /// The tolerance is absolute, not relative: 1.000001 and 1.000009 are near, but 1.0 and
        /// 1.00002 are not.
        /// </summary>
        static bool Near(float a, float b) { return Math.Abs(a - b) < 1e-05f; }
    }
}
