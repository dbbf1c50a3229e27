using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Buildings
{
    /// One spawned building: three LOD renderers (solid + glass), a LODGroup,
    /// and a MaterialPropertyBlock carrying state. Powered/Abandoned are driven
    /// by simulation output; callers set fields then call Apply.
    public sealed class BuildingInstance : MonoBehaviour
    {
        static readonly int StateId = Shader.PropertyToID("_State");
        static readonly int HighlightId = Shader.PropertyToID("_Highlight");

        /// <summary>
        /// New instances start fully powered.
        /// </summary>
        public float Powered = 1f;
        public float Abandoned;
        public float Seed;
        /// Bit n = window-colour group n (0..15). The mask rides in _State.w.
        public int GroupMask = 0xFFFF;
        MeshRenderer[] _renderers;
        MeshRenderer[] _glass;
        /// Animatable building parts. Empty for buildings without them.
        PartInstance[] _parts = new PartInstance[0];
        readonly List<MeshRenderer> _extra = new List<MeshRenderer>();

        public sealed class PartInstance
        {
            public BuildingPackage.Part Part;
            public MeshRenderer Renderer;
        }

        public void AddExtra(MeshRenderer r)
        {
            _extra.Add(r);
            // Before Init there is no block. Init's own Apply then covers renderers added early.
            if (_block != null) Apply();
        }

        public void RemoveExtra(MeshRenderer r)
        {
            _extra.Remove(r);   // cached instances get destroyed — drop the reference too
        }

        MaterialPropertyBlock _block;
        Color _highlight;
        BuildingPackage _sheetPackage;

        public void Init(MeshRenderer[] renderers, MeshRenderer[] glass = null, PartInstance[] parts = null, BuildingPackage sheetPackage = null)
        {
            _renderers = renderers;
            _glass = glass;
            _parts = parts ?? new PartInstance[0];
            _sheetPackage = sheetPackage;
            _block = new MaterialPropertyBlock();
            Apply();
        }

        public MeshRenderer[] Renderers => _renderers;
        public PartInstance[] Parts => _parts;

        /// Draws one frame costs at a given LOD: the solid renderer, the glass
        /// renderer when present, plus this building's active parts at that LOD.
        public int RendererCount(int lod)
        {
            // The solid and glass renderers are counted for any lod. Only parts are filtered by
            // level, and inactive or missing part renderers are left out.
            int count = 1 + (_glass != null ? 1 : 0);
            foreach (PartInstance p in _parts)
                if (p.Part.Lod == lod && p.Renderer != null
                    && p.Renderer.gameObject.activeSelf) count++;
            return count;
        }

        public void Set(float powered, float abandoned, float seed)
        {
            Powered = powered;
            Abandoned = abandoned;
            Seed = seed;
            Apply();
        }

        public void Highlight(Color c)
        {
            _highlight = c;
            Apply();
        }

        public void Apply()
        {
            // Apply before Init does nothing. Fields set earlier take effect at Init.
            if (_renderers == null) return;
            if (_sheetPackage != null) _sheetPackage.SyncSheetMaterial();
            // GroupMask travels as a float. Values up to 2^24 stay exact, so the 16-bit mask
            // (65535) reaches the shader intact.
            _block.SetVector(StateId, new Vector4(Powered, Abandoned, Seed, GroupMask));
            _block.SetColor(HighlightId, _highlight);
            foreach (MeshRenderer r in _renderers) r.SetPropertyBlock(_block);
            if (_glass != null) foreach (MeshRenderer r in _glass) r.SetPropertyBlock(_block);
            foreach (PartInstance p in _parts) p.Renderer.SetPropertyBlock(_block);
            foreach (MeshRenderer r in _extra) if (r != null) r.SetPropertyBlock(_block);
        }

        /// Repositions/rescales every part whose name matches partName.
        /// Returns how many LOD parts were seated.
        public int SeatPart(string partName, float groundMetres)
        {
            int seated = 0;
            string hit = null;
            foreach (BuildingInstance.PartInstance p in _parts)
            {
                // Skips "_LOD" plus the two characters after it, so "Hall_LOD0_Door" (index 4, +6
                // = 10) yields "Door". The suffix must match partName exactly, and every LOD copy
                // of that part is seated.
                string suffix = p.Part.Name.Substring(p.Part.Name.IndexOf("_LOD") + 6);
                if (suffix != partName) continue;
                hit = suffix;
                p.Part.Seat(groundMetres, out Vector3 lp, out Vector3 ls);
                p.Renderer.transform.localPosition = lp;
                p.Renderer.transform.localScale = ls;
                seated++;
            }
            // LODGroup bounds are cached at spawn; recalculate them after
            // moving parts.
            if (hit != null)
            {
                var group = GetComponent<LODGroup>();
                if (group != null) group.RecalculateBounds();
            }
            return seated;
        }

        public int VisibleLod()
        {
            if (_renderers == null) return -1;
            // Checks the finest level first and reports the first visible one. -1 means none is
            // visible or Init hasn't run. Expects at least three renderers.
            for (int i = 0; i < 3; i++)
                if (_renderers[i].isVisible) return i;
            return -1;
        }
    }
}
