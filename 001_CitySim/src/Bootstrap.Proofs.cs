using System;
using CitySim.Buildings;
using UnityEngine;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        // The tower proof's design: the stone tower ("Tower A").
        private const string TowerProofFolder = "CommercialStoneTowerA";
        private const string TowerProofId = "commercial_stone_tower_a";

        /// <summary>
        /// The tower proof on the island: nine towers around the centre of plot 4, the plot the
        /// jitter views frame, with the benches when they are wanted. _towerProof stays null when
        /// the proof cannot be built.
        /// </summary>
        private void BuildTowerProofOnIsland()
        {
            _towerSite = _plots.PlotCentre(4);
            _towerProof = BuildTowerProof(p => p.BuildOnIsland(_cam, _orbit, _sun, _field, _towerSite));
        }

        private TowerProofScene BuildTowerProof(Action<TowerProofScene> build)
        {
            var go = new GameObject("Tower proof");
            try
            {
                var scene = go.AddComponent<TowerProofScene>();
                scene.Package = BuildingPackage.Load(TowerProofFolder, TowerProofId);
                build(scene);
                if (TowerBench.Wanted()) go.AddComponent<TowerBench>().Scene = scene;
                if (CommercialBench.Wanted()) go.AddComponent<CommercialBench>().Scene = scene;
                return scene;
            }
            catch (Exception e)
            {
                Debug.LogWarning("The tower proof could not be built: " + e.Message);
                Destroy(go);
                return null;
            }
        }

        /// <summary>-civicproof [key]: the civic proof, of the civic spec named by key (F3 when none).</summary>
        private static bool CivicProofWanted()
        {
            return Arg("-civicproof") != null;
        }

        /// <summary>-residentialproof [houses|commercial]: the residential proof, of the L4 buildings or the family named.</summary>
        private static bool ResidentialProofWanted()
        {
            return Arg("-residentialproof") != null;
        }

        /// <summary>
        /// True when a proof scene stands in place of the island and the home screen: the civic or
        /// residential proof, the package proof of PackageProofEntries, or the tower proof on flat
        /// ground (-towerproof flat, or a tower or commercial bench without -towerproof: the bench
        /// views are the flat grid's).
        /// </summary>
        private static bool ProofSceneWanted()
        {
            return CivicProofWanted() || ResidentialProofWanted() || PackageProofEntries != null || FlatTowerProofWanted();
        }

        private static bool FlatTowerProofWanted()
        {
            string tower = Arg("-towerproof");
            return tower == "flat" || (tower == null && (TowerBench.Wanted() || CommercialBench.Wanted()));
        }

        /// <summary>Builds the proof scene that ProofSceneWanted asks for; false when none is wanted.</summary>
        private bool BuildProofScene()
        {
            if (CivicProofWanted())
            {
                CivicProofScene.Spec = CivicSpec.ByKey(Arg("-civicproof")) ?? CivicProofScene.Spec;
                new GameObject("Civic proof").AddComponent<CivicProofScene>().Build(_cam, _orbit, _sun);
            }
            else if (ResidentialProofWanted())
            {
                var scene = new GameObject("Residential proof").AddComponent<ResidentialProofScene>();
                scene.Houses = Arg("-residentialproof") == "houses";
                scene.Commercial = Arg("-residentialproof") == "commercial";
                scene.Build(_cam, _orbit, _sun);
            }
            else if (PackageProofEntries != null)
            {
                PackageProof = new GameObject("Package proof").AddComponent<PackageProofScene>();
                PackageProof.Build(_cam, _orbit, _sun, PackageProofEntries);
            }
            else if (FlatTowerProofWanted()) _towerProof = BuildTowerProof(p => p.BuildFlat(_cam, _orbit, _sun));
            else return false;
            _proofCamera = true;
            return true;
        }
    }
}
