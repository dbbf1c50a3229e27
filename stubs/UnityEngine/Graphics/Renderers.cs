// A stand-in for the Unity engine's API (not the engine): renderers, mesh filters, line renderers, LOD groups, lights
// and the audio listener keep what is set; nothing is drawn or heard. LODGroup.RecalculateBounds really measures its
// renderers.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        // Nothing is rendered, so no camera ever sees a renderer.
        public bool isVisible { get { return false; } }

        internal MaterialPropertyBlock PropertyBlock { get; private set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { PropertyBlock = properties; }

        // The world-space points that bound what this renderer draws.
        internal virtual IEnumerable<Vector3> WorldPoints() { yield break; }
    }

    public class MeshRenderer : Renderer
    {
        internal override IEnumerable<Vector3> WorldPoints()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || mesh.vertexCount == 0) yield break;
            Bounds b = mesh.bounds;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 8; i++)
                yield return transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public LineAlignment alignment { get; set; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;

        // Growing keeps the existing points and adds points at the origin.
        public int positionCount
        {
            get { return _positions.Length; }
            set { System.Array.Resize(ref _positions, System.Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            _positions[index] = position;
        }

        // Sets as many points as both the array and positionCount hold.
        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, _positions, System.Math.Min(positions.Length, _positions.Length));
        }

        internal override IEnumerable<Vector3> WorldPoints()
        {
            foreach (var p in _positions) yield return useWorldSpace ? p : transform.TransformPoint(p);
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];

        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }

        // Which level is forced (-1: none); nothing is drawn either way.
        internal int ForcedLod { get; private set; } = -1;

        public LOD[] GetLODs() { return (LOD[])_lods.Clone(); }

        public void SetLODs(LOD[] lods) { _lods = lods == null ? new LOD[0] : (LOD[])lods.Clone(); }

        public void ForceLOD(int index) { ForcedLod = index; }

        // Measures the box, in this object's space, around every renderer of every level: its centre becomes
        // localReferencePoint and its largest side size.
        public void RecalculateBounds()
        {
            bool any = false;
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            foreach (var lod in _lods)
            {
                if (lod.renderers == null) continue;
                foreach (var r in lod.renderers)
                {
                    if (r == null) continue;
                    foreach (var p in r.WorldPoints())
                    {
                        var q = transform.InverseTransformPoint(p);
                        if (!any) { lo = hi = q; any = true; continue; }
                        lo = new Vector3(System.Math.Min(lo.x, q.x), System.Math.Min(lo.y, q.y), System.Math.Min(lo.z, q.z));
                        hi = new Vector3(System.Math.Max(hi.x, q.x), System.Math.Max(hi.y, q.y), System.Math.Max(hi.z, q.z));
                    }
                }
            }
            if (!any) return;
            localReferencePoint = (lo + hi) * 0.5f;
            var d = hi - lo;
            size = System.Math.Max(d.x, System.Math.Max(d.y, d.z));
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
    }

    public sealed class AudioListener : Behaviour
    {
    }
}
