// Skeleton: members only; issue 8 writes the body.

namespace CitySim.CityPlay
{
    public static class RampShape
    {
        public sealed class Layers
        {
            public CityStreetShape.Layer Fill, Kerb, Road, Flare, Mark;
        }

        public static void ClearCache() { throw new System.NotImplementedException(); }
        public static Layers Get(int armMask, int highwayMask) { throw new System.NotImplementedException(); }
    }
}
