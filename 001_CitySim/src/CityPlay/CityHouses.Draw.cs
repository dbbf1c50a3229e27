using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// The houses' draw: every frame each visible chunk in the camera's frustum sorts its houses into
    /// the 18 instanced buckets (body kind, tier, LOD) and submits them; LOD follows the camera
    /// distance the packages' screen heights give, unless ForceLod pins it.
    /// </summary>
    public sealed partial class CityHouses
    {
        int _mpbFrame = -1;

        public void Draw(Camera cam, Camera only)
        {
            if (!Active || cam == null) return;
            // The property blocks handed to the engine this frame stay in use until it renders, so
            // they are reused only from the next frame on; a second draw this frame takes fresh ones.
            if (_mpbFrame != Time.frameCount) { _mpbFrame = Time.frameCount; _mpbNext = 0; }
            // Census[0] counts the houses not drawn, 1..3 those drawn at LOD0..LOD2.
            for (int k = 0; k < Census.Length; k++) Census[k] = 0;
            DrawCalls = 0;
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 far = TransitionDistances(cam.fieldOfView);
            Vector3 eye = cam.transform.position;
            foreach (var z in _chunks.Values)
            {
                if (z.Map.Count == 0) continue;
                if (z.FrontDirty && z.FrontRenderer != null && z.FrontStates != null) UploadFront(z);
                if (!z.Visible || !GeometryUtility.TestPlanesAABB(_planes, z.Bounds)) { Census[0] += z.Map.Count; continue; }
                foreach (var h in z.Map.Values)
                {
                    float d = Vector3.Distance(eye, h.Pos);
                    int lod = ForceLod >= 0 ? Mathf.Min(ForceLod, 2) : d < far.x ? 0 : d < far.y ? 1 : d < far.z ? 2 : -1;
                    if (lod < 0) { Census[0]++; continue; }
                    Census[lod + 1]++;
                    int tier = Mathf.Clamp(h.Tier, 0, 2);
                    // A house with a built frontage draws its core; the chunk's frontage mesh draws the front.
                    bool sloped = h.FrontSlot >= 0;
                    int c = (sloped ? 9 : 0) + tier * 3 + lod;
                    _mats[c][_count[c]] = h.M;
                    _states[c][_count[c]] = h.State;
                    // A full bucket goes out at once and fills again from zero.
                    if (++_count[c] == Batch) Submit(tier, lod, sloped, only);
                }
            }
            for (int c = 0; c < 18; c++) Submit(c % 9 / 3, c % 3, c >= 9, only);
        }

        // The frontage shader reads each house's state by the slot its vertices carry.
        void UploadFront(ChunkSet z)
        {
            int slots = Mathf.Min(z.FrontCount, z.FrontStates.Length);
            foreach (var h in z.Map.Values)
                if (h.FrontSlot >= 0 && h.FrontSlot < slots) z.FrontStates[h.FrontSlot] = h.State;
            z.FrontBlock.SetVectorArray(FrontStatesId, z.FrontStates);
            z.FrontRenderer.SetPropertyBlock(z.FrontBlock);
            z.FrontDirty = false;
        }

        /// <summary>Camera distances at which houses go from LOD0 to LOD1, LOD1 to LOD2 and LOD2 to
        /// not drawn: where the largest package's size covers its LOD's screen-height share under this
        /// field of view and the quality settings' LOD bias.</summary>
        public Vector3 TransitionDistances(float fieldOfView)
        {
            var d = Vector3.zero;
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            foreach (var p in _pkg)
            {
                if (p == null) continue;
                // The package's size is the largest side of the box around its LOD bodies, as a
                // LOD group measures a spawned instance.
                var b = p.Lods[0].bounds;
                for (int l = 1; l < p.Lods.Length; l++) b.Encapsulate(p.Lods[l].bounds);
                float size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                for (int k = 0; k < 3; k++)
                    d[k] = Mathf.Max(d[k], size * 0.5f / (p.LodTransitions[k] * tan) * QualitySettings.lodBias);
            }
            return d;
        }

        void OnDestroy()
        {
            // The frontage material is this layer's own copy; the chunk roots go with the object.
            if (FrontMaterial != null) Destroy(FrontMaterial);
        }
    }
}
