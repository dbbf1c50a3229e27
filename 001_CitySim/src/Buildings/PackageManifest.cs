/*
 * Deserializes a package manifest JSON with Unity's JsonUtility into public fields and nested
 * catalogue and texture-map records. Parse returns null instead of throwing when FromJson raises.
 * Maps.Get looks up a map path by its name.
 */
using System;
using UnityEngine;

namespace CitySim.Buildings
{
    /// A selected building package's manifest.json.
    [Serializable]
    public sealed class PackageManifest
    {
        public string asset_id;
        public int[] footprint_tiles;
        public Catalogue catalogue;
        public Maps maps;

        public static PackageManifest Parse(string json)
        {
            try { return JsonUtility.FromJson<PackageManifest>(json); }
            catch (Exception) { return null; }
        }

        [Serializable]
        public sealed class Catalogue
        {
            public string zone;
            public int level, wealth_tier, variant_within_tier;
        }

        [Serializable]
        public sealed class Maps
        {
            public string basecolor, normal, mask, emission;
            /// <summary>
            /// Names other than the four listed map names yield null.
            /// </summary>
            public string Get(string map) => map switch
            {
                "basecolor" => basecolor, "normal" => normal, "mask" => mask,
                "emission" => emission, _ => null,
            };
        }
    }
}
