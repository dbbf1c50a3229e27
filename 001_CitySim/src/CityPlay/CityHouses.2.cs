// Skeleton: members only; issue 7 writes the body.
using UnityEngine;

namespace CitySim.CityPlay
{
    public sealed partial class CityHouses
    {
        public void Draw(Camera cam, Camera only) { throw new System.NotImplementedException(); }
        public Vector3 TransitionDistances(float fieldOfView) { throw new System.NotImplementedException(); }
    }
}
