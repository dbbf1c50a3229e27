/*
 * Tracks meshes and extra presentation objects installed for fitted bases on a building, along
 * with the original mesh of each filter it rebound. Replace and the Adopt overloads register
 * items; Release restores original meshes, strips extra renderers from the LODGroup and the
 * instance, destroys the extra objects, then destroys owned meshes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CitySim.Buildings {
    /// Owns installed custom-fitted base presentation and restores exactly the shared mesh bindings that it replaced.
    [ExecuteAlways]
    public sealed class FittedBasesOwner : MonoBehaviour {
        readonly List<Mesh> _owned = new List<Mesh>();
        readonly List<KeyValuePair<MeshFilter, Mesh>> _restore = new List<KeyValuePair<MeshFilter, Mesh>>();
        // Presentation clones added by the custom-fit overlay are owned here too, so a Release destroys them along with their mesh data instead of leaking scene objects.
        readonly List<GameObject> _extraObjects = new List<GameObject>();
        readonly List<MeshRenderer> _extraRenderers = new List<MeshRenderer>();
        public int OwnedMeshCount { get { return _owned.Count; } }
        public IList<Mesh> OwnedMeshes { get { return _owned; } }

        internal void Replace(MeshFilter f, Mesh original, Mesh generated) {
            // Only the first original per filter is kept, so after several replacements Release
            // restores the mesh bound before any of them.
            if (!_restore.Exists(k => k.Key == f)) _restore.Add(new KeyValuePair<MeshFilter, Mesh>(f, original));
            _owned.Add(generated);
            f.sharedMesh = generated;
        }
        internal void Adopt(Mesh m) { _owned.Add(m); }
        internal void Adopt(GameObject go, MeshRenderer r) { _extraObjects.Add(go); _extraRenderers.Add(r); }

        public void Release(BuildingInstance inst) {
            foreach (var kv in _restore) if (kv.Key != null) kv.Key.sharedMesh = kv.Value;
            _restore.Clear();
            if (_extraRenderers.Count > 0) {
                var lod = inst != null ? inst.GetComponent<LODGroup>() : null;
                if (lod != null) {
                    var lods = lod.GetLODs();
                    // The filter also drops null renderer entries from every level.
                    for (int i = 0; i < lods.Length; i++) lods[i].renderers = lods[i].renderers.Where(r => r != null && !_extraRenderers.Contains(r as MeshRenderer)).ToArray();
                    lod.SetLODs(lods);
                    lod.RecalculateBounds();
                }
                if (inst != null) foreach (var r in _extraRenderers) inst.RemoveExtra(r);
            }
            _extraRenderers.Clear();
            // Destroy only works in play mode, so edit mode uses DestroyImmediate.
            foreach (var go in _extraObjects) if (go != null) { if (Application.isPlaying) Object.Destroy(go); else Object.DestroyImmediate(go); }
            _extraObjects.Clear();
            DestroyOwned();
        }
        void DestroyOwned() { foreach (var m in _owned) if (m != null) Object.DestroyImmediate(m); _owned.Clear(); }
        /// <summary>
        /// Destroying the component frees owned meshes but leaves filter bindings pointing at them,
        /// unlike Release.
        /// </summary>
        void OnDestroy() { DestroyOwned(); }
    }
}
