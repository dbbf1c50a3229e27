// A stand-in for the Unity engine's API (not the engine): a Mesh keeps every array it is given and hands it back;
// bounds and normals are computed as the engine computes them. Nothing is uploaded anywhere.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals;
        Vector4[] _tangents;
        Color[] _colors;
        // UV channels 0..7, each kept as Vector4 with the dimension it was given in (2, 3 or 4).
        Vector4[][] _uvs = new Vector4[8][];
        int[] _uvDims = new int[8];
        // One index list per submesh; a new mesh has one empty submesh.
        List<int[]> _submeshes = new List<int[]> { new int[0] };
        Bounds _bounds;
        bool _readable = true;

        public Mesh() { }

        /// <summary>
        /// The format is only stored and nothing here reads it, so a 16-bit format sets no limit on
        /// vertex count or index values. Unity's 16-bit format refuses more than 65535 vertices
        /// with an error.
        /// </summary>
        public IndexFormat indexFormat { get; set; }

        public Bounds bounds { get { return _bounds; } set { _bounds = value; } }

        public bool isReadable { get { return _readable; } }

        public int vertexCount { get { return _vertices.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return _normals == null ? new Vector3[0] : (Vector3[])_normals.Clone(); }
            set { _normals = Keep(value); }
        }

        public Vector4[] tangents
        {
            get { return _tangents == null ? new Vector4[0] : (Vector4[])_tangents.Clone(); }
            set { _tangents = Keep(value); }
        }

        public Color32[] colors32
        {
            get
            {
                if (_colors == null) return new Color32[0];
                var c = new Color32[_colors.Length];
                for (int i = 0; i < c.Length; i++) c[i] = _colors[i];
                return c;
            }
            set
            {
                if (value == null || value.Length == 0) { _colors = null; return; }
                _colors = new Color[value.Length];
                for (int i = 0; i < value.Length; i++) _colors[i] = value[i];
            }
        }

        public Vector2[] uv
        {
            get
            {
                var l = new List<Vector2>();
                GetUVs(0, l);
                return l.ToArray();
            }
            set { SetUVs(0, value == null ? null : new List<Vector2>(value)); }
        }

        // All submeshes' indices, one after another; setting makes the mesh a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // No index is checked here. Indices at or past vertexCount, negative indices and a
                // length that is not a multiple of three are all stored as given, whereas Unity
                // rejects such triangles with an error. Bad indices surface only later, as an
                // IndexOutOfRangeException in RecalculateNormals.
                _submeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return _submeshes.Count; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (_submeshes.Count > value) _submeshes.RemoveAt(_submeshes.Count - 1);
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
            }
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = null; _tangents = null; _colors = null;
            for (int c = 0; c < 8; c++) { _uvs[c] = null; _uvDims[c] = 0; }
            _submeshes = new List<int[]> { new int[0] };
            _bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void SetVertices(List<Vector3> inVertices) { _vertices = inVertices == null ? new Vector3[0] : inVertices.ToArray(); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void SetNormals(List<Vector3> inNormals) { _normals = inNormals == null || inNormals.Count == 0 ? null : inNormals.ToArray(); }
        public void SetTangents(List<Vector4> inTangents) { _tangents = inTangents == null || inTangents.Count == 0 ? null : inTangents.ToArray(); }

        public void SetColors(List<Color> inColors) { _colors = inColors == null || inColors.Count == 0 ? null : inColors.ToArray(); }

        public void SetColors(List<Color32> inColors)
        {
            colors32 = inColors == null ? null : inColors.ToArray();
        }

        public void GetVertices(List<Vector3> vertices) { Fill(vertices, _vertices); }
        public void GetNormals(List<Vector3> normals) { Fill(normals, _normals); }
        public void GetTangents(List<Vector4> tangents) { Fill(tangents, _tangents); }
        public void GetColors(List<Color> colors) { Fill(colors, _colors); }

        public void GetColors(List<Color32> colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            colors.Clear();
            colors.AddRange(colors32);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            SetChannel(channel, uvs == null ? 0 : uvs.Count, 2, i => new Vector4(uvs[i].x, uvs[i].y, 0f, 0f));
        }

        public void SetUVs(int channel, List<Vector3> uvs)
        {
            SetChannel(channel, uvs == null ? 0 : uvs.Count, 3, i => new Vector4(uvs[i].x, uvs[i].y, uvs[i].z, 0f));
        }

        public void SetUVs(int channel, List<Vector4> uvs)
        {
            SetChannel(channel, uvs == null ? 0 : uvs.Count, 4, i => uvs[i]);
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            GetChannel(channel, uvs, v => new Vector2(v.x, v.y));
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            GetChannel(channel, uvs, v => new Vector3(v.x, v.y, v.z));
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            GetChannel(channel, uvs, v => v);
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            return GetVertexAttributeDimension(attr) > 0;
        }

        // For a UV channel: the number of components it was given in, 0 when it holds nothing.
        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            // Only the eight texture-coordinate channels from TexCoord0 on are answered. Every
            // other attribute, such as Position or Normal, gives 0 here (and HasVertexAttribute
            // gives false) even when its array is set. Unity reports, for example, 3 for Position
            // once vertices exist.
            int c = attr - VertexAttribute.TexCoord0;
            return c >= 0 && c < 8 && _uvs[c] != null ? _uvDims[c] : 0;
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles, submesh, true);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _submeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            // Like the triangles setter, this stores the list without checking its indices against
            // the vertex count or its length against a multiple of three, both of which Unity
            // reports as errors.
            _submeshes[submesh] = triangles == null ? new int[0] : triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return (int[])_submeshes[submesh].Clone();
        }

        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            return (uint)_submeshes[submesh].Length;
        }

        // The box around every vertex.
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (var v in _vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            _bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Each vertex gets the normalised sum of the faces that use it, each face weighted by its area
        // (the cross product of two edges). Vertices are not welded: a seam keeps two normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _submeshes)
            {
                for (int t = 0; t + 2 < s.Length; t += 3)
                {
                    int a = s[t], b = s[t + 1], c = s[t + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // Nothing goes to a GPU; markNoLongerReadable only clears isReadable (the arrays are kept).
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // The getters keep returning the data after this call. In Unity, once the CPU copy is
            // released, script reads of vertices, triangles and similar data fail with an error.
            if (markNoLongerReadable) _readable = false;
        }

        // The deep copy Object.Instantiate makes of a mesh.
        internal override Object CloneObject()
        {
            var m = (Mesh)MemberwiseClone();
            m._vertices = (Vector3[])_vertices.Clone();
            m._normals = Keep(_normals);
            m._tangents = Keep(_tangents);
            m._colors = Keep(_colors);
            m._uvs = new Vector4[8][];
            for (int c = 0; c < 8; c++) m._uvs[c] = Keep(_uvs[c]);
            m._uvDims = (int[])_uvDims.Clone();
            m._submeshes = new List<int[]>();
            foreach (var s in _submeshes) m._submeshes.Add((int[])s.Clone());
            return m;
        }

        // The triangles of every submesh, for the physics stand-in.
        internal IEnumerable<int[]> Submeshes { get { return _submeshes; } }
        internal Vector3[] RawVertices { get { return _vertices; } }

        static T[] Keep<T>(T[] a)
        {
            return a == null || a.Length == 0 ? null : (T[])a.Clone();
        }

        static void Fill<T>(List<T> into, T[] from)
        {
            if (into == null) throw new ArgumentNullException();
            into.Clear();
            if (from != null) into.AddRange(from);
        }

        void SetChannel(int channel, int count, int dim, Func<int, Vector4> at)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            if (count == 0) { _uvs[channel] = null; _uvDims[channel] = 0; return; }
            var a = new Vector4[count];
            for (int i = 0; i < count; i++) a[i] = at(i);
            _uvs[channel] = a;
            _uvDims[channel] = dim;
        }

        void GetChannel<T>(int channel, List<T> into, Func<Vector4, T> conv)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            if (into == null) throw new ArgumentNullException();
            into.Clear();
            var a = _uvs[channel];
            if (a == null) return;
            for (int i = 0; i < a.Length; i++) into.Add(conv(a[i]));
        }
    }
}
