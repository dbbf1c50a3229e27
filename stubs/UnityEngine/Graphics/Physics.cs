// A stand-in for the Unity engine's API (not the engine): ray casts for picking are real, against the box and mesh
// colliders of active objects, in world space through each collider's transform. Like the engine's defaults, a ray
// starting inside a box does not hit it and mesh triangles are hit from their front face only. There is no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // The nearest hit along the ray, with the ray in this collider's local space: the local direction is the
        // world unit direction mapped through the transform, so a local ray parameter is a world distance.
        internal virtual bool Hit(Vector3 origin, Vector3 dir, out float distance) { distance = 0f; return false; }

        // The enabled colliders of active objects.
        internal static List<Collider> Live()
        {
            return FindAll<Collider>(false).FindAll(c => c.enabled);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Hit(Vector3 o, Vector3 d, out float distance)
        {
            Vector3 half = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
            return Slab(o, d, center, half, out distance, out _) && distance >= 0f;
        }

        // Where the ray enters and leaves the box (tmin may be negative when it starts inside); false when it misses.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 center, Vector3 half, out float tmin, out float tmax)
        {
            tmin = float.NegativeInfinity; tmax = float.PositiveInfinity;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float c = a == 0 ? center.x : a == 1 ? center.y : center.z, h = a == 0 ? half.x : a == 1 ? half.y : half.z;
                if (Math.Abs(da) < 1e-12f)
                {
                    if (oa < c - h || oa > c + h) return false;
                    continue;
                }
                float t0 = (c - h - oa) / da, t1 = (c + h - oa) / da;
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                tmin = Math.Max(tmin, t0); tmax = Math.Min(tmax, t1);
                if (tmin > tmax) return false;
            }
            return true;
        }
    }

    public sealed class MeshCollider : Collider
    {
        Vector3[] _boxOf;
        Vector3 _boxCentre, _boxHalf;

        public Mesh sharedMesh { get; set; }
        // Kept as set; the mesh's own triangles are tested either way.
        public bool convex { get; set; }

        internal override bool Hit(Vector3 o, Vector3 d, out float distance)
        {
            distance = float.PositiveInfinity;
            if (sharedMesh == null) return false;
            var v = sharedMesh.RawVertices;
            if (v.Length == 0) return false;
            // A quick test against the box around the vertices, measured again whenever the mesh gets new vertices.
            if (!ReferenceEquals(v, _boxOf))
            {
                Vector3 lo = v[0], hi = v[0];
                foreach (var p in v)
                {
                    lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                    hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
                }
                _boxCentre = (lo + hi) * 0.5f; _boxHalf = (hi - lo) * 0.5f; _boxOf = v;
            }
            if (!BoxCollider.Slab(o, d, _boxCentre, _boxHalf, out _, out float tout) || tout < 0f) return false;
            // A mirroring transform turns the faces inside out.
            Vector3 s = transform.lossyScale;
            bool mirrored = s.x * s.y * s.z < 0f;
            foreach (var tris in sharedMesh.Submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    float t;
                    if (mirrored ? Triangle(o, d, v[tris[i]], v[tris[i + 2]], v[tris[i + 1]], out t) : Triangle(o, d, v[tris[i]], v[tris[i + 1]], v[tris[i + 2]], out t))
                        distance = Math.Min(distance, t);
                }
            }
            return distance < float.PositiveInfinity;
        }

        // Möller–Trumbore, front face only (the face whose normal, Cross(b - a, c - a), points back along the ray).
        static bool Triangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            if (Vector3.Dot(Vector3.Cross(e1, e2), d) >= 0f) return false;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            // A degenerate triangle, or a ray grazing its plane, is not hit.
            if (Math.Abs(det) <= 1e-6f * d.magnitude * e1.magnitude * e2.magnitude) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float w = Vector3.Dot(d, q) * inv;
            if (w < 0f || u + w > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Collider collider { get { return m_Collider; } }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        // Transforms are read at the moment of each cast, so there is nothing to catch up.
        public static void SyncTransforms() { }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in Cast(ray, maxDistance))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        // One hit per collider the ray meets, in no particular order.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            return Cast(ray, maxDistance).ToArray();
        }

        static List<RaycastHit> Cast(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = ray.direction.normalized;
            foreach (var c in Collider.Live())
            {
                Transform t = c.transform;
                Vector3 o = t.InverseTransformPoint(ray.origin);
                Vector3 d = t.InverseTransformPoint(ray.origin + dir) - o;
                if (c.Hit(o, d, out float dist) && dist <= maxDistance)
                    hits.Add(new RaycastHit { m_Collider = c, distance = dist, point = ray.origin + dir * dist });
            }
            return hits;
        }
    }
}
