using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Holds the X and Y coordinates of a house.</summary>
    public sealed class CityHouseTag : MonoBehaviour { public int X, Y; }
}
