using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CitySim.Buildings
{
    [ExecuteAlways]
    public sealed class ForecourtEdgeOwner : MonoBehaviour
    {
        public readonly List<GameObject> Objects = new List<GameObject>();
        public readonly List<MeshRenderer> Renderers = new List<MeshRenderer>();
        public Mesh Mesh;

        public void Release(BuildingInstance inst)
        {
            if (Renderers.Count > 0)
            {
                var lod = inst != null ? inst.GetComponent<LODGroup>() : null;
                if (lod != null)
                {
                    // Owned renderers are filtered out of every LOD level by reference, and null
                    // entries are dropped too; a hash set keeps each lookup cheap.
                    var owned = Renderers.Cast<Renderer>().ToHashSet();
                    var lods = lod.GetLODs();
                    for (int k = 0; k < lods.Length; k++)
                    {
                        lods[k].renderers = lods[k].renderers.Where(r => r != null && !owned.Contains(r)).ToArray();
                    }
                    // GetLODs hands back an array of LOD structs, so the edits take effect only
                    // once written back through SetLODs.
                    lod.SetLODs(lods);
                    // Bounds are recomputed because the removed renderers may have set the group's
                    // extent.
                    lod.RecalculateBounds();
                }
                if (inst != null)
                {
                    for (int k = 0; k < Renderers.Count; k++)
                    {
                        inst.RemoveExtra(Renderers[k]);
                    }
                }
            }
            Renderers.Clear();
            for (int k = 0; k < Objects.Count; k++)
            {
                if (Objects[k] == null)
                    continue;
                // Destroy is deferred and allowed only in play mode, so edit mode (this runs under
                // ExecuteAlways) needs DestroyImmediate.
                if (Application.isPlaying)
                    Destroy(Objects[k]);
                else
                    DestroyImmediate(Objects[k]);
            }
            Objects.Clear();
            if (Mesh != null)
                DestroyImmediate(Mesh);
            Mesh = null;
        }

        /// <summary>
        /// Only the mesh is freed here; objects and LOD entries stay unless Release ran first.
        /// </summary>
        void OnDestroy()
        {
            if (Mesh != null)
                DestroyImmediate(Mesh);
            Mesh = null;
        }
    }
}
