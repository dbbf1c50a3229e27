/*
 * Unity component that carries two public integer fields, X and Y.
 */
using UnityEngine;

namespace CitySim.CityPlay
{
    public sealed class CityCivicTag : MonoBehaviour
    {
        public int X, Y;
    }
}
