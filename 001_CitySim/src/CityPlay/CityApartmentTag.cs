using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Tags the backdrop apartment sprite with its footprint-centre cell.
    /// </summary>
    public sealed class CityApartmentTag : MonoBehaviour
    {
        /// <summary>
        /// Cell indices of the footprint centre, not a world position.
        /// </summary>
        public int X;
        public int Y;
    }
}
