// Skeleton: members only; issue 12 writes the body.
using UnityEngine;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        private void BuildTowerProofOnIsland() { throw new System.NotImplementedException(); }
        private static bool CivicProofWanted() { throw new System.NotImplementedException(); }
        private static bool ResidentialProofWanted() { throw new System.NotImplementedException(); }
    }
}
