/*
 * Builds a sloped driveway overlay for a placed building and cuts the matching ground footprint
 * out of the building's three LOD meshes. Attach drives the work. Trimmed clips each LOD mesh's
 * low triangles against the driveway rectangle and caches the result per package and rectangle.
 * BuildMesh then lays an asphalt grid with raised centre dashes and stone edge strips, using atlas
 * cells read by AtlasCell, and the new renderer joins every LOD level. Driveway-local and
 * mesh-local coordinates differ by a 32-unit offset and a factor of Tm, which MB.L and Coord
 * convert between.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CitySim.Buildings;
using UnityEngine;

namespace CitySim.CityPlay
{
    // C4: sloped driveway — apron visual + deterministic visual-trim of the building's three LOD meshes.
    public static class CoalDriveway
    {
        /// <summary>
        /// Scale between driveway-local and mesh-local units. MB.L subtracts 32 and divides by it,
        /// and Coord and TrimOne multiply by it and add 32 to go back.
        /// </summary>
        const float Tm = 16f;

        /// <summary>
        /// Atlas cells keyed by folder and role, holding uv_min in x,y and uv_max in z,w.
        /// </summary>
        static readonly Dictionary<string, Vector4> _atlas = new Dictionary<string, Vector4>();
        /// <summary>
        /// Trimmed LOD meshes keyed by folder and driveway rectangle, three per entry in LOD order.
        /// </summary>
        static readonly Dictionary<string, Mesh[]> _trim = new Dictionary<string, Mesh[]>();
        /// <summary>
        /// Per-LOD trim counts under the same keys as _trim, refilled whenever Trimmed rebuilds an
        /// entry.
        /// </summary>
        public static readonly Dictionary<string, TrimStats[]> TrimReport = new Dictionary<string, TrimStats[]>();

        /// <summary>
        /// On a cache miss, loads the package's atlas-layout.json and regex-scans every role object
        /// of the form name: {uv_min: [u, v], uv_max: [u, v]}. It caches all of them for the folder
        /// at once, so later roles from the same folder come from the cache.
        /// </summary>
        public static Vector4 AtlasCell(BuildingPackage pkg, string role)
        {
            string key = pkg.Folder + "|" + role;
            if (_atlas.TryGetValue(key, out var cell)) return cell;
            var ta = Resources.Load<TextAsset>(BuildingPackage.ResourcePath(
                "Buildings/" + pkg.Folder + "/../textures/atlas-layout.json"));
            if (ta == null) throw new Exception("atlas-layout.json of " + pkg.Folder + " not found");
            // Invariant culture makes decimal points parse the same in any locale.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Match m in Regex.Matches(ta.text,
                "\"(\\w+)\"\\s*:\\s*\\{\\s*\"uv_min\"\\s*:\\s*\\[\\s*([-\\d.eE]+)\\s*,\\s*([-\\d.eE]+)\\s*\\]\\s*,\\s*\"uv_max\"\\s*:\\s*\\[\\s*([-\\d.eE]+)\\s*,\\s*([-\\d.eE]+)\\s*\\]"))
                _atlas[pkg.Folder + "|" + m.Groups[1].Value] = new Vector4(
                    float.Parse(m.Groups[2].Value, ci), float.Parse(m.Groups[3].Value, ci),
                    float.Parse(m.Groups[4].Value, ci), float.Parse(m.Groups[5].Value, ci));
            // A role absent from the file is never cached, so each later request for it reloads
            // and rescans the file before throwing again.
            if (!_atlas.TryGetValue(key, out cell)) throw new Exception("atlas role " + role + " missing");
            return cell;
        }

        // ---------------------------------------------------------------- apron and debug mesh

        public static List<float> Nodes(float a, float b, float step, List<float> extra)
        {
            // Splits [a, b] into the fewest equal segments no longer than step (less a small
            // tolerance), with at least one. Example: a = 0, b = 10, step = 3 gives 3.33, so n = 4
            // and the nodes are 0, 2.5, 5, 7.5 and 10.
            int n = Mathf.Max(1, Mathf.CeilToInt((b - a) / step - 1e-4f));
            var list = new List<float>();
            for (int i = 0; i <= n; i++) list.Add(a + (b - a) * i / n);
            if (extra != null)
                foreach (var e in extra)
                {
                    // Extras within 1e-3 of either end are ignored. Others are inserted after
                    // deleting interior nodes within 0.12 of them, which avoids sliver cells;
                    // index 0 is never removed.
                    if (e <= a + 1e-3f || e >= b - 1e-3f) continue;
                    for (int i = list.Count - 2; i >= 1; i--)
                        if (Mathf.Abs(list[i] - e) < 0.12f) list.RemoveAt(i);
                    list.Add(e);
                }
            // Extras are appended at the end, so the sort restores ascending order for the grid.
            list.Sort();
            return list;
        }

        /// <summary>
        /// The overlay is in driveway-local units, converted by MB.L. It consists of an asphalt
        /// height-field grid, white dash quads floating over it, and two stone edge strips with
        /// side faces and end caps.
        /// </summary>
        public static Mesh BuildMesh(DrivewayPlan p, BuildingPackage pkg, out int triangles)
        {
            var S = p.S;
            var mb = new MB();
            var asph = AtlasCell(pkg, "asphalt"); var stone = AtlasCell(pkg, "stone"); var white = AtlasCell(pkg, "white");
            // Asphalt spans between the two edge strips, from y = 0 to Depth.
            float xa = S.X0 + S.EdgeW, xb = S.X1 - S.EdgeW, D = S.Depth;
            // Dash side edges and each dash's start and end are forced into the node lists, so
            // every dash covers whole grid cells.
            var xn = Nodes(xa, xb, S.StepX, new List<float> { S.AxisX - S.DashHalf, S.AxisX + S.DashHalf });
            var ex = new List<float>();
            for (int k = 0; k < S.DashCount; k++) { ex.Add(S.DashStart + k * S.DashPitch); ex.Add(S.DashStart + k * S.DashPitch + S.DashLen); }
            var yn = Nodes(0f, D, S.StepY, ex);
            Func<float, float, float> H = p.Height;
            // MB.L maps driveway x to mesh x, driveway y to mesh z, and height to mesh y.
            Func<float, float, Vector3> pos = (x, y) => MB.L(x, y, H(x, y));
            Func<float, float, int> vt = (x, y) =>
            {
                var g = p.Gradient(x, y);
                // For z = H(x, y) with gradient (Hx, Hy), (-Hx, 1, -Hy) in mesh axis order is
                // perpendicular to the surface and (1, Hx, 0) runs along it in x. All axes scale
                // equally by Tm, so the directions hold.
                var n = new Vector3(-g.x, 1f, -g.y).normalized;
                var tg = new Vector3(1f, g.x, 0f).normalized;
                var t = new Vector4(tg.x, tg.y, tg.z, -1f);
                // The asphalt cell is stretched once over the whole asphalt width and depth, not
                // tiled.
                var uv = new Vector2(Mathf.Lerp(asph.x, asph.z, (x - xa) / (xb - xa)), Mathf.Lerp(asph.y, asph.w, y / D));
                return mb.Vert(pos(x, y), n, t, uv);
            };
            // Grid vertices are shared by neighbouring cells; gv holds their indices by node
            // column and row.
            int[,] gv = new int[xn.Count, yn.Count];
            for (int i = 0; i < xn.Count; i++) for (int j = 0; j < yn.Count; j++) gv[i, j] = vt(xn[i], yn[j]);
            for (int i = 0; i + 1 < xn.Count; i++) for (int j = 0; j + 1 < yn.Count; j++)
            {
                mb.Tri(gv[i, j], gv[i, j + 1], gv[i + 1, j + 1]);
                mb.Tri(gv[i, j], gv[i + 1, j + 1], gv[i + 1, j]);
            }
            for (int i = 0; i + 1 < xn.Count; i++) for (int j = 0; j + 1 < yn.Count; j++)
            {
                float xc = (xn[i] + xn[i + 1]) * 0.5f, yc = (yn[j] + yn[j + 1]) * 0.5f;
                // A cell gets a dash only if its centre is within DashHalf of the axis and
                // strictly inside a dash interval. Testing the centre is enough because dash edges
                // are grid nodes.
                if (Mathf.Abs(xc - S.AxisX) > S.DashHalf) continue;
                bool on = false;
                for (int k = 0; k < S.DashCount; k++) { float s = S.DashStart + k * S.DashPitch; if (yc > s && yc < s + S.DashLen) on = true; }
                if (!on) continue;
                // Dash quads are raised by DashLift / Tm and always take an upward normal, not the
                // slope's.
                var lift = new Vector3(0f, S.DashLift / Tm, 0f);
                mb.Quad(pos(xn[i], yn[j]) + lift, pos(xn[i], yn[j + 1]) + lift,
                        pos(xn[i + 1], yn[j + 1]) + lift, pos(xn[i + 1], yn[j]) + lift, Vector3.up, white);
            }
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is the strip at X0 and side 1 the strip at X1. ob is the strip face
                // towards the asphalt, os the face away from it, and sgn points each face normal
                // the right way.
                float xi = side == 0 ? S.X0 : S.X1 - S.EdgeW, xo = side == 0 ? S.X0 + S.EdgeW : S.X1;
                float xs = (xi + xo) * 0.5f, ob = side == 0 ? xo : xi, os = side == 0 ? xi : xo;
                float sgn = side == 0 ? 1f : -1f;
                for (int j = 0; j + 1 < yn.Count; j++)
                {
                    float ya = yn[j], yb = yn[j + 1];
                    // The strip top follows the terrain at the strip centre, never drops below
                    // YardZ, and then rises by EdgeH. Example: YardZ = 1, H = 0.4, EdgeH = 0.2
                    // gives 1.2.
                    float zta = Mathf.Max(S.YardZ, H(xs, ya)) + S.EdgeH, ztb = Mathf.Max(S.YardZ, H(xs, yb)) + S.EdgeH;
                    // strip top: sits above both sides of the drop
                    mb.Quad(MB.L(xi, ya, zta), MB.L(xo, ya, zta), MB.L(xo, yb, ztb), MB.L(xi, yb, ztb), Vector3.up, stone);
                    // vertical face from the strip top down to the terrain
                    mb.Quad(MB.L(ob, ya, H(ob, ya)), MB.L(ob, yb, H(ob, yb)), MB.L(ob, yb, ztb), MB.L(ob, ya, zta),
                            new Vector3(sgn, 0, 0), stone);
                    // opposite vertical face, its bottom capped at the terrain height
                    float ztI = Mathf.Min(H(os, ya), p.TerrainZ), ztJ = Mathf.Min(H(os, yb), p.TerrainZ);
                    mb.Quad(MB.L(os, ya, ztI), MB.L(os, yb, ztJ), MB.L(os, yb, ztb), MB.L(os, ya, zta),
                            new Vector3(-sgn, 0, 0), stone);
                    if (j == 0)
                    {
                        // The front cap at y = 0 reaches down to the lowest of YardZ and the
                        // terrain at both strip edges, so no gap shows beneath it.
                        float zb = Mathf.Min(Mathf.Min(H(xi, 0f), H(xo, 0f)), S.YardZ);
                        mb.Quad(MB.L(xi, 0f, zb), MB.L(xo, 0f, zb), MB.L(xo, 0f, zta), MB.L(xi, 0f, zta),
                                new Vector3(0, 0, -1), stone);
                    }
                    // The back cap is added on the last segment only and starts at YardZ.
                    if (j + 2 == yn.Count)
                        mb.Quad(MB.L(xo, D, S.YardZ), MB.L(xi, D, S.YardZ), MB.L(xi, D, ztb), MB.L(xo, D, ztb),
                                new Vector3(0, 0, 1), stone);
                }
            }
            triangles = mb.I.Count / 3;
            return mb.ToMesh("C4 sloped driveway");
        }

        // ---------------------------------------------------------------- visual trim

        public static Mesh[] Trimmed(BuildingPackage pkg, CoalTrial s)
        {
            // The key holds only folder, X0, X1 and Depth, so plans differing elsewhere share
            // meshes. An entry whose first mesh compares null, as a destroyed Unity object does,
            // is rebuilt.
            string key = pkg.Folder + "|" + s.X0 + "|" + s.X1 + "|" + s.Depth;
            if (_trim.TryGetValue(key, out var m) && m[0] != null) return m;
            m = new Mesh[3];
            var st = new TrimStats[3];
            // Reads pkg.Lods[0] to pkg.Lods[2].
            for (int L = 0; L < 3; L++)
            {
                st[L] = new TrimStats();
                m[L] = TrimOne(pkg.Lods[L], s, st[L]);
            }
            _trim[key] = m;
            TrimReport[key] = st;
            return m;
        }

        /// <summary>
        /// Triangles replaced, triangles dropped from the original index list, and summed cut area
        /// in squared driveway units.
        /// </summary>
        public sealed class TrimStats { public int Changed; public int Removed; public double AreaM2; }

        /// <summary>
        /// Packing of one vertex into a flat float array: position at 0..2, then normals, tangents,
        /// colours and up to four UV channels. Absent parts have offset -1 or dimension 0.
        /// </summary>
        sealed class Layout { public int Stride; public int OffN = -1, OffT = -1, OffC = -1; public int[] Dim = new int[4], Off = new int[4]; }

        /// <summary>
        /// Packs each vertex into a float array so clipping interpolates every attribute at once.
        /// Affected triangles are replaced by their pieces outside the rectangle, whose new,
        /// unshared vertices are appended after the originals.
        /// </summary>
        static Mesh TrimOne(Mesh src, CoalTrial s, TrimStats st)
        {
            var verts = new List<Vector3>(); src.GetVertices(verts);
            int[] tri = src.triangles;
            var lay = new Layout(); int stride = 3;
            var normals = new List<Vector3>(); var tans = new List<Vector4>(); var cols = new List<Color>();
            // An attribute is carried only when its count matches the vertex count.
            src.GetNormals(normals); if (normals.Count == verts.Count) { lay.OffN = stride; stride += 3; }
            src.GetTangents(tans); if (tans.Count == verts.Count) { lay.OffT = stride; stride += 4; }
            src.GetColors(cols); if (cols.Count == verts.Count) { lay.OffC = stride; stride += 4; }
            var uvs = new List<Vector4>[4];
            for (int ch = 0; ch < 4; ch++)
            {
                var att = UnityEngine.Rendering.VertexAttribute.TexCoord0 + ch;
                // Each UV channel keeps its source dimension so it can be written back in the same
                // format.
                int dim = src.HasVertexAttribute(att) ? (int)src.GetVertexAttributeDimension(att) : 0;
                lay.Dim[ch] = dim;
                if (dim <= 0) continue;
                uvs[ch] = new List<Vector4>(); src.GetUVs(ch, uvs[ch]);
                lay.Off[ch] = stride; stride += dim;
            }
            lay.Stride = stride;
            Func<int, float[]> atb = i =>
            {
                var a = new float[stride];
                a[0] = verts[i].x; a[1] = verts[i].y; a[2] = verts[i].z;
                if (lay.OffN >= 0) { a[lay.OffN] = normals[i].x; a[lay.OffN + 1] = normals[i].y; a[lay.OffN + 2] = normals[i].z; }
                if (lay.OffT >= 0) { a[lay.OffT] = tans[i].x; a[lay.OffT + 1] = tans[i].y; a[lay.OffT + 2] = tans[i].z; a[lay.OffT + 3] = tans[i].w; }
                if (lay.OffC >= 0) { a[lay.OffC] = cols[i].r; a[lay.OffC + 1] = cols[i].g; a[lay.OffC + 2] = cols[i].b; a[lay.OffC + 3] = cols[i].a; }
                for (int ch = 0; ch < 4; ch++)
                    if (lay.Dim[ch] > 0)
                        { var v = uvs[ch][i]; for (int d = 0; d < lay.Dim[ch]; d++) a[lay.Off[ch] + d] = v[d]; }
                return a;
            };
            var kept = new List<int>(tri.Length);
            var cutV = new List<float[]>();
            var cutT = new List<int>();
            for (int t = 0; t < tri.Length; t += 3)
            {
                var ia = tri[t]; var ib = tri[t + 1]; var ic = tri[t + 2];
                // Work in driveway units: scale by Tm here and add 32 to x and z below, the
                // inverse of MB.L.
                var wa = verts[ia] * Tm; var wb = verts[ib] * Tm; var wc = verts[ic] * Tm;
                // Triangles with any vertex above 0.04 driveway height are kept untouched, so only
                // ground-level faces are cut.
                if (Mathf.Max(wa.y, Mathf.Max(wb.y, wc.y)) > 0.04f) { kept.Add(ia); kept.Add(ib); kept.Add(ic); continue; }
                float mx = Mathf.Min(wa.x, Mathf.Min(wb.x, wc.x)) + 32f, Mx = Mathf.Max(wa.x, Mathf.Max(wb.x, wc.x)) + 32f;
                float mz = Mathf.Min(wa.z, Mathf.Min(wb.z, wc.z)) + 32f, Mz = Mathf.Max(wa.z, Mathf.Max(wb.z, wc.z)) + 32f;
                // inside the asphalt pouch (driveway-local rectangle): may be reshaped
                if (!(Mx <= s.X0 + 1e-4f || mx >= s.X1 - 1e-4f || Mz < -1e-4f || mz >= s.Depth - 1e-4f))
                {
                    // The bounds test above only rejects triangles clearly outside the rectangle;
                    // the rest are clipped.
                    var tri0 = new List<float[]> { atb(ia), atb(ib), atb(tri[t + 2]) };
                    // ordered clips against the driveway rectangle; the pieces outside it are kept
                    // and re-triangulated as fans
                    var clips = new[] { new[] { 0f, s.X0, +1f }, new[] { 0f, s.X1, -1f }, new[] { 1f, 0f, +1f }, new[] { 1f, s.Depth, -1f } };
                    // Clips run x >= X0, x <= X1, z >= 0, z <= Depth. Each pass hands its inside
                    // part to the next and stores its outside part, so stored pieces never
                    // overlap.
                    var outs = new List<List<float[]>>();
                    var poly = tri0;
                    foreach (var c in clips)
                    {
                        if (poly.Count == 0) break;
                        HalfPlane(poly, (int)c[0], c[1], c[2], 1e-4f, out var ins, out var outp);
                        // Outside slivers of area 1e-6 or less are dropped.
                        if (Area(outp) > 1e-6f) outs.Add(outp);
                        poly = ins;
                    }
                    // If almost none of the triangle is inside, control falls through and the
                    // original triangle is kept.
                    if (Area(poly) > 1e-6f)
                    {
                        st.Changed++; st.AreaM2 += Area(poly);
                        foreach (var f in outs)
                            for (int k = 1; k + 1 < f.Count; k++)
                            {
                                // Clipping a triangle by half-planes leaves convex pieces in
                                // source vertex order, so a fan from the first corner covers each
                                // piece with the original winding.
                                var cand = new List<float[]> { f[0], f[k], f[k + 1] };
                                if (Area(cand) <= 1e-9f) continue;
                                // New indices count on from the end of the original vertices,
                                // matching where cut vertices are appended.
                                foreach (var v in cand) { cutT.Add(verts.Count + cutV.Count); cutV.Add(v); }
                            }
                        continue;
                    }
                }
                kept.Add(ia); kept.Add(ib); kept.Add(ic);
            }
            // Counted before the cut pieces are appended to kept.
            st.Removed = tri.Length / 3 - kept.Count / 3;
            int nv = verts.Count + cutV.Count;
            // 32-bit indices once the combined vertex count exceeds 65000.
            var m = new Mesh { name = src.name + " (driveway cut)", indexFormat = nv > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            // All original vertices are kept, including ones no longer referenced.
            var av = new List<Vector3>(verts); var an = new List<Vector3>(normals); var at = new List<Vector4>(tans); var ac = new List<Color>(cols);
            var au = new List<Vector4>[4];
            for (int ch = 0; ch < 4; ch++) if (lay.Dim[ch] > 0) au[ch] = new List<Vector4>(uvs[ch]);
            foreach (var v in cutV)
            {
                av.Add(new Vector3(v[0], v[1], v[2]));
                // Interpolated normals are renormalised; tangents and colours are stored as
                // interpolated.
                if (lay.OffN >= 0) an.Add(new Vector3(v[lay.OffN], v[lay.OffN + 1], v[lay.OffN + 2]).normalized);
                if (lay.OffT >= 0) at.Add(new Vector4(v[lay.OffT], v[lay.OffT + 1], v[lay.OffT + 2], v[lay.OffT + 3]));
                if (lay.OffC >= 0) ac.Add(new Color(v[lay.OffC], v[lay.OffC + 1], v[lay.OffC + 2], v[lay.OffC + 3]));
                for (int ch = 0; ch < 4; ch++)
                    if (lay.Dim[ch] > 0)
                    {
                        var uv = Vector4.zero; for (int d = 0; d < lay.Dim[ch]; d++) uv[d] = v[lay.Off[ch] + d];
                        au[ch].Add(uv);
                    }
            }
            m.SetVertices(av);
            if (lay.OffN >= 0) m.SetNormals(an);
            if (lay.OffT >= 0) m.SetTangents(at);
            if (lay.OffC >= 0) m.SetColors(ac);
            for (int ch = 0; ch < 4; ch++)
                if (lay.Dim[ch] > 0)
                {
                    // UVs are written back in their source dimension; other dimensions go out as
                    // Vector4.
                    if (lay.Dim[ch] == 2) { var l = new List<Vector2>(au[ch].Count); foreach (var v in au[ch]) l.Add(new Vector2(v.x, v.y)); m.SetUVs(ch, l); }
                    else if (lay.Dim[ch] == 3) { var l = new List<Vector3>(au[ch].Count); foreach (var v in au[ch]) l.Add(new Vector3(v.x, v.y, v.z)); m.SetUVs(ch, l); }
                    else m.SetUVs(ch, au[ch]);
                }
            kept.AddRange(cutT);
            m.SetTriangles(kept, 0);
            // Cut vertices lie on the source triangles, so the source bounds are reused.
            m.bounds = src.bounds;
            return m;
        }

        /// <summary>
        /// Driveway-local x for axis 0, otherwise z, of a packed vertex.
        /// </summary>
        static float Coord(float[] v, int axis) => axis == 0 ? v[0] * Tm + 32f : v[2] * Tm + 32f;

        /// <summary>
        /// Splits a polygon at coordinate = boundary. sign +1 treats the side above as inside and
        /// -1 the side below, and points within eps count as inside. Each edge crossing adds one
        /// vertex, with all attributes interpolated, to both outputs. Example: da = 2 and db = -1
        /// give t = 2/3.
        /// </summary>
        static void HalfPlane(List<float[]> poly, int axis, float boundary, float sign, float eps,
            out List<float[]> inside, out List<float[]> outside)
        {
            inside = new List<float[]>(); outside = new List<float[]>();
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                float da = sign * (Coord(a, axis) - boundary), db = sign * (Coord(b, axis) - boundary);
                bool ia = da >= -eps, ib = db >= -eps;
                (ia ? inside : outside).Add(a);
                if (ia != ib)
                {
                    float t = da / (da - db);
                    var v = new float[a.Length];
                    for (int k = 0; k < v.Length; k++) v[k] = a[k] + (b[k] - a[k]) * t;
                    inside.Add(v); outside.Add(v);
                }
            }
        }

        static float Area(List<float[]> poly)
        {
            // Sums fan areas from the first vertex in driveway units, which is exact for the
            // convex clip pieces.
            if (poly.Count < 3) return 0f;
            var a3 = new Vector3(poly[0][0], poly[0][1], poly[0][2]) * Tm;
            float s = 0f;
            for (int i = 1; i + 1 < poly.Count; i++)
                s += Vector3.Cross(new Vector3(poly[i][0], poly[i][1], poly[i][2]) * Tm - a3,
                                   new Vector3(poly[i + 1][0], poly[i + 1][1], poly[i + 1][2]) * Tm - a3).magnitude * 0.5f;
            return s;
        }

        // ---------------------------------------------------------------- runtime overlay

        public sealed class Owner : MonoBehaviour
        {
            /// <summary>
            /// Holds the generated driveway mesh, its triangle count and the plan on the overlay
            /// object.
            /// </summary>
            public Mesh Mesh; public int Triangles; public DrivewayPlan Plan;
            void OnDestroy()
            {
                // Meshes built in code are not freed with their GameObject, so the owner releases
                // this one. DestroyImmediate is used outside play mode, where Destroy is not
                // allowed.
                if (Mesh != null) { if (Application.isPlaying) Destroy(Mesh); else DestroyImmediate(Mesh); }
            }
        }

        public static Owner Attach(BuildingInstance inst, BuildingPackage pkg, DrivewayPlan plan)
        {
            // Cut meshes come from the shared cache, so every instance with the same key uses the
            // same objects, and Owner does not destroy them.
            var cut = Trimmed(pkg, plan.S);
            for (int L = 0; L < 3; L++)
            {
                var mf = inst.Renderers[L].GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = cut[L];
            }
            var mesh = BuildMesh(plan, pkg, out int tris);
            var go = new GameObject("C4 sloped driveway");
            go.transform.SetParent(inst.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = pkg.Material;                       // atlas material, unmodified
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            var own = go.AddComponent<Owner>();
            own.Mesh = mesh; own.Triangles = tris; own.Plan = plan;
            // Expects a LODGroup on the instance. The overlay renderer joins every LOD level so it
            // switches and fades with the building, and SetLODs applies the edited copy before
            // bounds are recomputed.
            var group = inst.GetComponent<LODGroup>();
            var lods = group.GetLODs();
            for (int L = 0; L < lods.Length; L++)
            {
                var list = new List<Renderer>(lods[L].renderers);
                list.Add(mr);                                       // join the LOD fade (seams)
                lods[L].renderers = list.ToArray();
            }
            group.SetLODs(lods);
            group.RecalculateBounds();
            inst.AddExtra(mr);
            return own;
        }

        // ---------------------------------------------------------------- builder

        public sealed class MB
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector4> T = new List<Vector4>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<Vector2> UV2 = new List<Vector2>();
            public readonly List<int> I = new List<int>();
            /// <summary>
            /// Example: driveway (48, 32, 8) becomes mesh (1, 0.5, 0).
            /// </summary>
            public static Vector3 L(float xs, float ys, float z) => new Vector3((xs - 32f) / Tm, z / Tm, (ys - 32f) / Tm);

            public int Vert(Vector3 p, Vector3 n, Vector4 t, Vector2 uv)
            {
                // Every vertex gets a zero second UV, which keeps all lists the same length.
                V.Add(p); N.Add(n); T.Add(t); UV.Add(uv); UV2.Add(Vector2.zero);
                return V.Count - 1;
            }
            public void Tri(int a, int b, int c) { I.Add(a); I.Add(b); I.Add(c); }

            // quad facing the hint direction: the winding is flipped to match the hint, the tangent
            // runs along the first edge and the atlas cell is stretched over the four corners
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 hint, Vector4 cell)
            {
                // Normal from the first triangle, or from the second if the first is degenerate. A
                // quad degenerate in both is skipped.
                var n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-14f) n = Vector3.Cross(c - a, d - a);
                if (n.sqrMagnitude < 1e-14f) return;
                var nn = hint.normalized;
                // Swapping b and d reverses the winding so the front faces along hint; the stored
                // normal is the hint itself.
                if (Vector3.Dot(n, hint) < 0f) { var z = b; b = d; d = z; }
                var tg = (b - a).normalized;
                // Tangent w is +1 when d lies on the side of cross(normal, tangent), so the
                // bitangent follows the V direction.
                float tw = Vector3.Dot(Vector3.Cross(nn, tg), d - a) >= 0f ? 1f : -1f;
                var t = new Vector4(tg.x, tg.y, tg.z, tw);
                // a and b take the cell's low V edge and c and d its high one, with low U at a and
                // d.
                int va = Vert(a, nn, t, new Vector2(cell.x, cell.y));
                int vb = Vert(b, nn, t, new Vector2(cell.z, cell.y));
                int vc = Vert(c, nn, t, new Vector2(cell.z, cell.w));
                int vd = Vert(d, nn, t, new Vector2(cell.x, cell.w));
                Tri(va, vb, vc); Tri(va, vc, vd);
            }

            public Mesh ToMesh(string name)
            {
                // 32-bit indices above 60000 vertices.
                var m = new Mesh { name = name, indexFormat = V.Count > 60000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                m.SetVertices(V); m.SetNormals(N); m.SetTangents(T); m.SetUVs(0, UV);
                // The zero second UV set is written to channel 2.
                m.SetUVs(2, UV2);
                m.SetTriangles(I, 0); m.RecalculateBounds();
                return m;
            }
        }
    }
}
