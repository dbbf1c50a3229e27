/*
 * Rebuilds a building instance's forecourt as a new mesh whose height follows a sampled front
 * profile at the front edge and scales linearly to zero at the building plane. Apply reads the
 * level-0 ground part, and the path part when it has all its faces, into Finish objects whose
 * faces supply UV, UV2 and tangents by interpolation. It simplifies the profile into a Surface,
 * then tessellates a top grid and vertical skirts into one Buf, and optionally a raised path with
 * its own four skirts. It scales the result down by 16 into a Mesh. On the first call it attaches
 * the mesh to three LOD holder objects tracked by an AdaptedForecourtOwner; on later calls it
 * swaps the mesh into those holders and destroys the old mesh. Release and MeshOf reach the result
 * through the same owner component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.Buildings
{
    // Rebuilds a package's forecourt paving so that it follows a measured front
    // profile, falling linearly to the building plane, while keeping the finish
    // (UVs and tangents) of the package's own ground and path parts.
    public static class CommercialAdaptedForecourt
    {
        // Keeps the points of a sampled profile needed to stay within the tolerance.
        private static List<int> Simplify(float[] profile, float tolerance)
        {
            // The first and last indices are kept up front, so the result always contains both
            // endpoints. Spans are processed from an explicit stack rather than by recursion.
            var kept = new List<int> { 0, profile.Length - 1 };
            var spans = new Stack<KeyValuePair<int, int>>();
            spans.Push(new KeyValuePair<int, int>(0, profile.Length - 1));
            while (spans.Count > 0)
            {
                KeyValuePair<int, int> span = spans.Pop();
                int start = span.Key;
                int end = span.Value;
                float worst = 0f;
                int worstIndex = -1;
                for (int index = start + 1; index < end; index++)
                {
                    // The chord is interpolated by sample index, which works only because the
                    // samples are evenly spaced. For example, with the profile [0, 0.01, 0] the
                    // chord at index 1 is 0 and the error is 0.01.
                    float line = profile[start] + (profile[end] - profile[start]) * (index - start) / (end - start);
                    float error = Mathf.Abs(profile[index] - line);
                    if (error > worst)
                    {
                        worst = error;
                        worstIndex = index;
                    }
                }
                // A point is kept only when its error is strictly above the tolerance. Because the
                // comparison uses a strict greater-than, a tie keeps the first such index. For [0,
                // 0.01, 0] with tolerance 0.001, index 1 is kept and both sub-spans (0,1) and
                // (1,2) have no interior points, so the result is [0, 1, 2].
                if (worstIndex >= 0 && worst > tolerance)
                {
                    kept.Add(worstIndex);
                    spans.Push(new KeyValuePair<int, int>(start, worstIndex));
                    spans.Push(new KeyValuePair<int, int>(worstIndex, end));
                }
            }
            // Indices arrive in stack order, not ascending order. Surface relies on them being
            // sorted, because it binary-searches the derived x positions.
            kept.Sort();
            return kept;
        }

        private static Vector3 Up
        {
            get { return Vector3.up; }
        }

        // Column positions across the top: every profile break inside the range,
        // each span subdivided so that its bend per row stays within tolerance.
        private static float[] Cuts(Surface surface, float x0, float x1, int rows, float y0, float y1, float tolerance)
        {
            // The 0.0001 margin stops a profile break that sits right on x0 or x1 from producing a
            // column of near-zero width.
            var breaks = new List<float> { x0 };
            foreach (float x in surface.Xs)
            {
                if (x > x0 + 0.0001f && x < x1 - 0.0001f)
                {
                    breaks.Add(x);
                }
            }
            breaks.Add(x1);
            // This is the change in the fall factor T across one row. For the full forecourt T
            // runs from 1 to 0, so with 8 rows it is 0.125.
            float rowFall = Mathf.Abs(surface.T(y0) - surface.T(y1)) / rows;
            var cuts = new List<float> { x0 };
            for (int index = 1; index < breaks.Count; index++)
            {
                float left = breaks[index - 1];
                float right = breaks[index];
                // Between two breaks the profile is linear, so height T·P is bilinear within a
                // cell. Splitting a cell along its diagonal departs from the bilinear patch by
                // ΔT·ΔP/4 at the centre. Dividing the span into n columns therefore keeps that
                // error at or below tolerance. For example, ΔP 0.2, rowFall 0.125 and tolerance
                // 0.003 give 0.025/0.012 ≈ 2.08, which rounds up to 3 columns.
                int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(surface.Profile(right) - surface.Profile(left)) * rowFall / (4f * tolerance)), 1, 400);
                for (int step = 1; step <= steps; step++)
                {
                    cuts.Add(left + (right - left) * step / steps);
                }
            }
            return cuts.ToArray();
        }

        /// <summary>
        /// Tessellates the rectangle x0..x1 by y0..y1 as a grid lifted by lift above the surface.
        /// Rows are spaced evenly in depth and columns come from Cuts. UVs are sampled from the top
        /// face, and normals and tangents are rebuilt from the finished triangles. Grid.Idx maps
        /// each [column, row] to a vertex index in buf.
        /// </summary>
        private static Grid AddTop(Buf buf, Surface surface, Face top, float x0, float x1, float y0, float y1, float lift, Settings settings, out int columns, out int rows)
        {
            // The row count is at least 1. A 10 m depth with 1.25 m rows gives 8 rows; 10.1 m
            // gives 9.
            rows = Mathf.Max(1, Mathf.CeilToInt((y1 - y0) / settings.DepthRowM));
            float[] xs = Cuts(surface, x0, x1, rows, y0, y1, settings.InteriorToleranceM);
            columns = xs.Length - 1;
            float[] ys = new float[rows + 1];
            for (int row = 0; row <= rows; row++)
            {
                ys[row] = y0 + (y1 - y0) * row / rows;
            }
            var grid = new Grid { Xs = xs, Ys = ys, Idx = new int[xs.Length, ys.Length] };
            // Marks where this grid's vertices begin. Normal accumulation later ignores anything
            // added earlier to the shared buffer.
            int first = buf.V.Count;

            Vector2 duDa, duDb;
            // Central differences of the UVs with respect to plan x and z, taken once at the
            // rectangle's centre. The step is 0.25 or a fifth of the width, whichever is smaller.
            // The result is applied to the whole grid.
            top.Derivatives(new Vector2((x0 + x1) * 0.5f, (y0 + y1) * 0.5f), Mathf.Min(0.25f, (x1 - x0) * 0.2f), out duDa, out duDb);
            float determinant = duDa.x * duDb.y - duDb.x * duDa.y;
            // Inverting the 2×2 UV Jacobian gives the plan directions in which u alone and v alone
            // increase. These are the inverse's columns. When the determinant is near zero, the
            // plain x and z axes are used instead.
            Vector2 alongU = Mathf.Abs(determinant) < 1e-12f ? new Vector2(1f, 0f) : new Vector2(duDb.y / determinant, -duDa.y / determinant);
            Vector2 alongV = Mathf.Abs(determinant) < 1e-12f ? new Vector2(0f, 1f) : new Vector2(-duDb.x / determinant, duDa.x / determinant);

            for (int row = 0; row <= rows; row++)
            {
                for (int column = 0; column < xs.Length; column++)
                {
                    float x = xs[column];
                    float y = ys[row];
                    float height = surface.Height(x, y) + lift;
                    Vector2 uv, uv2;
                    Vector4 tangent;
                    top.Sample(new Vector2(x, y), out uv, out uv2, out tangent);
                    // Each vertex is stored with a provisional Up normal and the sampled tangent.
                    // Both are overwritten in the loop further down.
                    grid.Idx[column, row] = buf.Add(new Vector3(x, height, y), Up, tangent, uv, uv2);
                }
            }

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < xs.Length - 1; column++)
                {
                    int a = grid.Idx[column, row];
                    int b = grid.Idx[column + 1, row];
                    int c = grid.Idx[column, row + 1];
                    int d = grid.Idx[column + 1, row + 1];
                    // Both triangles share the a–d diagonal. Tri flips their winding if needed so
                    // that they face upward.
                    buf.Tri(a, b, d, Up);
                    buf.Tri(a, d, c, Up);
                }
            }

            // The cross products are summed without normalising, so larger triangles weigh more in
            // each smoothed vertex normal.
            var normals = new Vector3[buf.V.Count - first];
            for (int index = 0; index < buf.I.Count; index += 3)
            {
                int a = buf.I[index];
                int b = buf.I[index + 1];
                int c = buf.I[index + 2];
                // The buffer also holds triangles from earlier parts. Only triangles made entirely
                // of this grid's vertices contribute, which keeps the normals array's offset
                // arithmetic in range.
                if (a >= first && b >= first && c >= first)
                {
                    Vector3 faceNormal = Vector3.Cross(buf.V[b] - buf.V[a], buf.V[c] - buf.V[a]);
                    normals[a - first] += faceNormal;
                    normals[b - first] += faceNormal;
                    normals[c - first] += faceNormal;
                }
            }

            for (int vertex = first; vertex < buf.V.Count; vertex++)
            {
                Vector3 normal = normals[vertex - first].normalized;
                // The normal is flipped if it points down, so every top normal leans upward.
                if (normal.y < 0f)
                {
                    normal = -normal;
                }
                buf.N[vertex] = normal;
                float x = buf.V[vertex].x;
                float z = buf.V[vertex].z;
                // These are the analytic slopes of height T(z)·P(x). Along x the slope is T·P′.
                // Along z it is −P/(Plane−Front), because T falls by 1/(Plane−Front) per metre of
                // depth.
                float slopeX = surface.T(z) * surface.SlopeX(x);
                float slopeZ = -surface.Profile(x) / (surface.Plane - surface.Front);
                // The plan u-direction is lifted onto the sloped surface using the two slopes,
                // then made orthogonal to the smoothed normal. This replaces the tangent sampled
                // earlier.
                Vector3 tangent = new Vector3(alongU.x, slopeX * alongU.x + slopeZ * alongU.y, alongU.y);
                tangent = (tangent - normal * Vector3.Dot(tangent, normal)).normalized;
                Vector3 bitangent = new Vector3(alongV.x, slopeX * alongV.x + slopeZ * alongV.y, alongV.y);
                // The w sign records whether normal × tangent agrees with the lifted v-direction,
                // so mirrored UV layouts keep the correct bitangent handedness.
                buf.T[vertex] = new Vector4(tangent.x, tangent.y, tangent.z, Mathf.Sign(Vector3.Dot(Vector3.Cross(normal, tangent), bitangent)));
            }
            return grid;
        }

        // A vertical skirt below an edge of the top, textured from one face of the finish.
        private static void AddSide(Buf buf, Face face, Vector3 outward, Vector3[] top, Func<Vector3, float> alongOf, float topY, Func<Vector3, float> belowAt, float inset, ref float deepest)
        {
            // A lambda cannot capture a ref parameter, so the running maximum is kept in a local
            // and written back to deepest at the end.
            float deepestSoFar = deepest;
            Func<Vector3, float, int> vertexAt = (Vector3 p, float rel) =>
            {
                Vector2 uv, uv2;
                Vector4 tangent;
                // UVs are looked up as if the skirt hangs from the source face's own top height.
                // rel is 0 at the top edge and −drop at the bottom. The vertex itself is moved
                // inward by inset against the outward direction.
                face.Sample(new Vector2(alongOf(p), topY + rel), out uv, out uv2, out tangent);
                return buf.Add(new Vector3(p.x, p.y + rel, p.z) - outward * inset, outward, tangent, uv, uv2);
            };
            for (int index = 0; index < top.Length - 1; index++)
            {
                // The deeper of the two end depths is used so that each quad has a level bottom
                // edge. deepest then ends up as the largest drop over every skirt sharing it.
                float drop = Mathf.Max(belowAt(top[index]), belowAt(top[index + 1]));
                deepestSoFar = Mathf.Max(deepestSoFar, drop);
                // Each quad gets four fresh vertices rather than sharing them with its neighbours,
                // so every quad can carry its own flat tangent.
                int upperLeft = vertexAt(top[index], 0f);
                int upperRight = vertexAt(top[index + 1], 0f);
                int lowerLeft = vertexAt(top[index], -drop);
                int lowerRight = vertexAt(top[index + 1], -drop);

                Vector3 edgeAcross = buf.V[upperRight] - buf.V[upperLeft];
                Vector3 edgeDown = buf.V[lowerLeft] - buf.V[upperLeft];
                Vector2 uvAcross = buf.UV[upperRight] - buf.UV[upperLeft];
                Vector2 uvDown = buf.UV[lowerLeft] - buf.UV[upperLeft];
                float determinant = uvAcross.x * uvDown.y - uvDown.x * uvAcross.y;
                // The tangent sampled at the upper-left corner is the fallback when the quad's UVs
                // are degenerate.
                Vector4 tangent = buf.T[upperLeft];
                if (Mathf.Abs(determinant) > 1e-12f)
                {
                    float inverse = 1f / determinant;
                    // This is the standard solve of edge positions against UV deltas. uDirection
                    // is where u grows and vDirection is where v grows on this quad.
                    Vector3 uDirection = (edgeAcross * uvDown.y - edgeDown * uvAcross.y) * inverse;
                    Vector3 vDirection = (edgeDown * uvAcross.x - edgeAcross * uvDown.x) * inverse;
                    if (uDirection.sqrMagnitude > 1e-12f)
                    {
                        Vector3 unit = uDirection.normalized;
                        tangent = new Vector4(unit.x, unit.y, unit.z, Mathf.Sign(Vector3.Dot(Vector3.Cross(outward, unit), vDirection)));
                    }
                }
                foreach (int vertex in new[] { upperLeft, upperRight, lowerLeft, lowerRight })
                {
                    buf.T[vertex] = tangent;
                }
                buf.Tri(upperLeft, upperRight, lowerRight, outward);
                buf.Tri(upperLeft, lowerRight, lowerLeft, outward);
            }
            deepest = deepestSoFar;
        }

        /// <summary>
        /// Builds and installs the forecourt for inst. The return value describes the outcome. If
        /// the package lacks a usable ground finish, only Why and PlaneY are filled, Mesh stays
        /// null, and the instance is left unchanged.
        /// </summary>
        public static Result Apply(BuildingPackage pkg, BuildingInstance inst, float[] frontProfile, float planeY, Settings set = null, Func<float, float, float> terrain = null)
        {
            set = set ?? new Settings();
            var result = new Result { PlaneY = planeY };
            // Only level-0 parts are considered. The first part with each role is the one used.
            BuildingPackage.Part groundPart = pkg.Parts.FirstOrDefault(q => q.Lod == 0 && q.Role == "ground");
            BuildingPackage.Part pathPart = pkg.Parts.FirstOrDefault(q => q.Lod == 0 && q.Role == "path");
            if (groundPart == null)
            {
                result.Why = "the package has no fr_ground part, so there is no paving finish to reuse";
                return result;
            }
            Finish ground = Finish.Of(groundPart);
            // Ground needs top, front, east and west faces. The ground never gets a back skirt, so
            // no back face is required.
            if (ground.Top.Empty || ground.Front.Empty || ground.East.Empty || ground.West.Empty)
            {
                result.Why = "fr_ground has no top, front, east and west face to take the finish from";
                return result;
            }
            Finish path = pathPart != null ? Finish.Of(pathPart) : null;
            if (path != null)
            {
                // A path missing any of its five faces is dropped and the forecourt is built
                // without one. Why is not set in that case.
                if (path.Top.Empty || path.Front.Empty || path.Back.Empty || path.East.Empty || path.West.Empty)
                {
                    path = null;
                }
            }

            // The front edge is the smallest z of the ground part, and the paving thickness is its
            // vertical extent, both in world metres.
            float front = ground.DRange.x;
            float thickness = ground.TopY - ground.BottomY;
            result.FrontY = front;
            result.ThicknessM = thickness;

            // The profile is sampled every quarter metre from the lot's west edge.
            List<int> kept = Simplify(frontProfile, set.FrontToleranceM);
            float[] profileX = new float[kept.Count];
            float[] profileY = new float[kept.Count];
            for (int index = 0; index < kept.Count; index++)
            {
                // Sample i lies at x = −24 + 0.25·i, so kept index 10 maps to −21.5 and index 192
                // maps to 24.
                profileX[index] = -24f + kept[index] * 0.25f;
                profileY[index] = frontProfile[kept[index]];
            }
            var surface = new Surface(profileX, profileY, planeY, front);
            result.ProfileX = profileX;
            result.ProfileY = profileY;

            var buf = new Buf();
            int columns, rows;
            float deepest = 0f;
            // Without terrain, every skirt is exactly the paving thickness deep. With terrain, a
            // skirt reaches the ground height plus GroundOverlapM, but never less than the
            // thickness. For example, p.y 0.3, terrain 0.1 and overlap 0.02 give 0.22, so a
            // thickness of 0.25 still wins. The sample point is clamped 0.05 inside the lot.
            Func<Vector3, float> depthBelow = (Vector3 p) =>
                terrain == null
                    ? thickness
                    : Mathf.Max(thickness, p.y - terrain(Mathf.Clamp(p.x, -23.95f, 23.95f), Mathf.Clamp(p.z, front + 0.05f, planeY - 0.05f)) + set.GroundOverlapM);

            int vertexStart = buf.V.Count;
            int indexStart = buf.I.Count;
            // The top spans x −24..24 and z from the front to planeY, so its height falls from the
            // full profile to zero.
            Grid topGrid = AddTop(buf, surface, ground.Top, -24f, 24f, front, planeY, 0f, set, out columns, out rows);
            result.Parts.Add(new Part { Name = "top", Triangles = (buf.I.Count - indexStart) / 3, Vertices = buf.V.Count - vertexStart, Columns = columns, Rows = rows });

            vertexStart = buf.V.Count;
            indexStart = buf.I.Count;
            var frontEdge = new List<Vector3>();
            for (int column = 0; column < topGrid.Xs.Length; column++)
            {
                // At z = front the factor T is 1, so the front edge follows the simplified profile
                // exactly. Reusing the grid's columns keeps the skirt's top edge on the top's own
                // vertices.
                frontEdge.Add(new Vector3(topGrid.Xs[column], surface.Height(topGrid.Xs[column], front), front));
            }
            AddSide(buf, ground.Front, new Vector3(0f, 0f, -1f), frontEdge.ToArray(), p => p.x, ground.TopY, depthBelow, set.SideInsetM, ref deepest);
            var eastEdge = new List<Vector3>();
            var westEdge = new List<Vector3>();
            for (int row = 0; row < topGrid.Ys.Length; row++)
            {
                // The side edges reuse the grid's rows. Profile clamps at the profile's end
                // values, so the ±24 edges stay defined even past the sampled range.
                eastEdge.Add(new Vector3(24f, surface.Height(24f, topGrid.Ys[row]), topGrid.Ys[row]));
                westEdge.Add(new Vector3(-24f, surface.Height(-24f, topGrid.Ys[row]), topGrid.Ys[row]));
            }
            AddSide(buf, ground.East, new Vector3(1f, 0f, 0f), eastEdge.ToArray(), p => p.z, ground.TopY, depthBelow, set.SideInsetM, ref deepest);
            AddSide(buf, ground.West, new Vector3(-1f, 0f, 0f), westEdge.ToArray(), p => p.z, ground.TopY, depthBelow, set.SideInsetM, ref deepest);
            result.Parts.Add(new Part { Name = "edge faces", Triangles = (buf.I.Count - indexStart) / 3, Vertices = buf.V.Count - vertexStart });

            if (path != null)
            {
                // The path is lifted by its own source thickness above the surface and follows the
                // same profile and fall.
                float raise = path.TopY - path.BottomY;
                result.PathRaiseM = raise;
                result.HasPath = true;
                float x0 = path.XRange.x;
                float x1 = path.XRange.y;
                float y0 = path.DRange.x;
                float y1 = path.DRange.y;

                vertexStart = buf.V.Count;
                indexStart = buf.I.Count;
                Grid pathGrid = AddTop(buf, surface, path.Top, x0, x1, y0, y1, raise, set, out columns, out rows);
                result.Parts.Add(new Part { Name = "path top", Triangles = (buf.I.Count - indexStart) / 3, Vertices = buf.V.Count - vertexStart, Columns = columns, Rows = rows });

                vertexStart = buf.V.Count;
                indexStart = buf.I.Count;
                float sink = set.PathSinkM;
                float pathDeepest = 0f;
                // Path skirts reach PathSinkM below the surface under the path, regardless of
                // terrain.
                Func<Vector3, float> pathDepth = p => raise + sink;
                Func<float, float, Vector3> pathPoint = (x, y) => new Vector3(x, surface.Height(x, y) + raise, y);
                var pathFront = new List<Vector3>();
                var pathBack = new List<Vector3>();
                var pathEast = new List<Vector3>();
                var pathWest = new List<Vector3>();
                for (int column = 0; column < pathGrid.Xs.Length; column++)
                {
                    pathFront.Add(pathPoint(pathGrid.Xs[column], y0));
                    pathBack.Add(pathPoint(pathGrid.Xs[column], y1));
                }
                for (int row = 0; row < pathGrid.Ys.Length; row++)
                {
                    pathEast.Add(pathPoint(x1, pathGrid.Ys[row]));
                    pathWest.Add(pathPoint(x0, pathGrid.Ys[row]));
                }
                AddSide(buf, path.Front, new Vector3(0f, 0f, -1f), pathFront.ToArray(), p => p.x, path.TopY, pathDepth, 0f, ref pathDeepest);
                AddSide(buf, path.Back, new Vector3(0f, 0f, 1f), pathBack.ToArray(), p => p.x, path.TopY, pathDepth, 0f, ref pathDeepest);
                AddSide(buf, path.East, new Vector3(1f, 0f, 0f), pathEast.ToArray(), p => p.z, path.TopY, pathDepth, 0f, ref pathDeepest);
                AddSide(buf, path.West, new Vector3(-1f, 0f, 0f), pathWest.ToArray(), p => p.z, path.TopY, pathDepth, 0f, ref pathDeepest);
                result.Parts.Add(new Part { Name = "path sides", Triangles = (buf.I.Count - indexStart) / 3, Vertices = buf.V.Count - vertexStart });
            }

            // Package meshes are authored at one sixteenth of world scale.
            var scaled = new Vector3[buf.V.Count];
            for (int index = 0; index < scaled.Length; index++)
            {
                scaled[index] = buf.V[index] / 16f;
            }

            AdaptedForecourtOwner owner = inst.GetComponent<AdaptedForecourtOwner>();
            Mesh oldMesh = owner != null ? owner.Mesh : null;
            var mesh = new Mesh();
            mesh.name = pkg.MeshName + " cs forecourt";
            // A 16-bit index buffer can address at most 65,536 vertices. Meshes above 65,000
            // vertices switch to 32-bit indices.
            mesh.indexFormat = scaled.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(scaled);
            mesh.SetNormals(buf.N);
            mesh.SetTangents(buf.T);
            mesh.SetUVs(0, buf.UV);
            // Channel 2 mirrors the channel Finish.Of read the second UV set from.
            mesh.SetUVs(2, buf.UV2);
            mesh.SetTriangles(buf.I, 0);
            mesh.RecalculateBounds();

            result.DeepestEdgeFaceM = deepest;
            result.Mesh = mesh;
            result.Triangles = buf.I.Count / 3;
            result.Vertices = scaled.Length;

            if (owner == null)
            {
                owner = inst.gameObject.AddComponent<AdaptedForecourtOwner>();
            }
            // The first build creates three holders sharing one mesh and appends each renderer to
            // the matching LOD of any LODGroup. The level-2 holder casts no shadows.
            if (owner.Renderers.Count == 0)
            {
                LODGroup lodGroup = inst.GetComponent<LODGroup>();
                LOD[] lods = lodGroup != null ? lodGroup.GetLODs() : null;
                for (int lod = 0; lod < 3; lod++)
                {
                    var holder = new GameObject("LOD" + lod.ToString() + " forecourt");
                    holder.transform.SetParent(inst.transform, false);
                    holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = pkg.Material;
                    renderer.shadowCastingMode = lod == 2 ? ShadowCastingMode.Off : ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                    if (lods != null)
                    {
                        var renderers = new List<Renderer>(lods[lod].renderers);
                        renderers.Add(renderer);
                        lods[lod].renderers = renderers.ToArray();
                    }
                    inst.AddExtra(renderer);
                    owner.Objects.Add(holder);
                    owner.Renderers.Add(renderer);
                }
                if (lodGroup != null)
                {
                    lodGroup.SetLODs(lods);
                    lodGroup.RecalculateBounds();
                }
            }
            else
            {
                // Later builds only swap the shared mesh into the existing holders, so renderers
                // and LOD entries are not duplicated.
                foreach (GameObject holder in owner.Objects)
                {
                    holder.GetComponent<MeshFilter>().sharedMesh = mesh;
                }
            }
            owner.Mesh = mesh;
            // The previous mesh is destroyed only after every holder points at the new one.
            if (oldMesh != null)
            {
                UnityEngine.Object.DestroyImmediate(oldMesh);
            }
            result.Renderers = owner.Renderers.Count;
            inst.Apply();
            return result;
        }

        /// <summary>
        /// Does nothing when the instance is null or has no forecourt owner. Otherwise it hands the
        /// instance to the owner's own Release.
        /// </summary>
        public static void Release(BuildingInstance inst)
        {
            if (inst == null)
            {
                return;
            }
            AdaptedForecourtOwner owner = inst.GetComponent<AdaptedForecourtOwner>();
            if (owner == null)
            {
                return;
            }
            owner.Release(inst);
        }

        /// <summary>
        /// Returns null for a null instance or one that has never had a forecourt applied.
        /// </summary>
        public static Mesh MeshOf(BuildingInstance inst)
        {
            AdaptedForecourtOwner owner = inst != null ? inst.GetComponent<AdaptedForecourtOwner>() : null;
            if (owner == null)
            {
                return null;
            }
            return owner.Mesh;
        }

        /// <summary>
        /// FrontToleranceM drives profile simplification, InteriorToleranceM sets the column
        /// density of each top, and DepthRowM sets the row length. PathSinkM, SideInsetM and
        /// GroundOverlapM set skirt depths and offsets.
        /// </summary>
        public sealed class Settings
        {
            public float FrontToleranceM = 0.001f;
            public float InteriorToleranceM = 0.003f;
            public float DepthRowM = 1.25f;
            public float PathSinkM = 0.005f;
            public float SideInsetM = 0.01f;
            public float GroundOverlapM = 0.02f;
        }

        /// <summary>
        /// Statistics for one group of geometry added by Apply. Columns and Rows are set only for
        /// the top grids and stay 0 for skirts.
        /// </summary>
        public sealed class Part
        {
            public string Name;
            public int Triangles;
            public int Vertices;
            public int Columns;
            public int Rows;
        }

        /// <summary>
        /// Why is set only when Apply gives up early. FrontY then keeps its default of −24, and
        /// ProfileX and ProfileY stay null.
        /// </summary>
        public sealed class Result
        {
            public Mesh Mesh;
            public int Triangles;
            public int Vertices;
            public int Renderers;
            public float[] ProfileX;
            public float[] ProfileY;
            public float PlaneY;
            public float ThicknessM;
            public float PathRaiseM;
            public float DeepestEdgeFaceM;
            public bool HasPath;
            public string Why;
            public readonly List<Part> Parts = new List<Part>();
            public float FrontY = -24f;
        }

        /// <summary>
        /// One corner of a source triangle, with its position already scaled to world metres.
        /// </summary>
        private sealed class SrcVert
        {
            public Vector3 P;
            public Vector3 N;
            public Vector4 T;
            public Vector2 UV;
            public Vector2 UV2;
        }

        // The triangles of one side of a source part, projected onto that side's plane.
        private sealed class Face
        {
            /// <summary>
            /// Maps a source position to this face's 2D plane, for example (x, z) for the top or
            /// (z, y) for the east and west sides.
            /// </summary>
            private readonly Func<Vector3, Vector2> _proj;
            public readonly List<SrcVert[]> Tris = new List<SrcVert[]>();

            public Face(Func<Vector3, Vector2> proj)
            {
                _proj = proj;
            }

            public bool Empty
            {
                get { return Tris.Count == 0; }
            }

            // Interpolates the finish at a point, from the triangle containing it or,
            // failing that, the one it lies least outside of.
            public void Sample(Vector2 q, out Vector2 uv, out Vector2 uv2, out Vector4 tan)
            {
                // The loop stops at the first triangle that contains q, within 1e-6. Otherwise it
                // keeps whichever triangle's most negative barycentric weight is least negative.
                SrcVert[] best = null;
                float weight0 = 0f;
                float weight1 = 0f;
                float weight2 = 0f;
                float bestOutside = float.MaxValue;
                foreach (SrcVert[] tri in Tris)
                {
                    Vector2 a = _proj(tri[0].P);
                    Vector2 b = _proj(tri[1].P);
                    Vector2 c = _proj(tri[2].P);
                    float denominator = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                    if (Mathf.Abs(denominator) < 1e-12f)
                    {
                        continue;
                    }
                    float w0 = ((b.y - c.y) * (q.x - c.x) + (c.x - b.x) * (q.y - c.y)) / denominator;
                    float w1 = ((c.y - a.y) * (q.x - c.x) + (a.x - c.x) * (q.y - c.y)) / denominator;
                    float w2 = 1f - w0 - w1;
                    float outside = Mathf.Max(0f, -Mathf.Min(w0, Mathf.Min(w1, w2)));
                    if (outside < bestOutside)
                    {
                        bestOutside = outside;
                        best = tri;
                        weight0 = w0;
                        weight1 = w1;
                        weight2 = w2;
                        if (outside <= 1e-06f)
                        {
                            break;
                        }
                    }
                }
                // Reached only when every triangle is degenerate in projection, or there are none.
                // Zero UVs and an x-axis tangent are returned.
                if (best == null)
                {
                    uv = uv2 = Vector2.zero;
                    tan = new Vector4(1f, 0f, 0f, 1f);
                    return;
                }
                // Clamping negative weights and renormalising pulls an outside point onto the
                // triangle. For example, (1.2, −0.1, −0.1) becomes (1, 0, 0). Since the weights
                // sum to 1, at least one is positive, so total is never zero.
                weight0 = Mathf.Max(0f, weight0);
                weight1 = Mathf.Max(0f, weight1);
                weight2 = Mathf.Max(0f, weight2);
                float total = weight0 + weight1 + weight2;
                weight0 /= total;
                weight1 /= total;
                weight2 /= total;
                uv = best[0].UV * weight0 + best[1].UV * weight1 + best[2].UV * weight2;
                uv2 = best[0].UV2 * weight0 + best[1].UV2 * weight1 + best[2].UV2 * weight2;
                // The tangent is not interpolated. It is copied from the corner with the greatest
                // weight.
                tan = best[weight0 >= weight1 && weight0 >= weight2 ? 0 : weight1 >= weight2 ? 1 : 2].T;
            }

            /// <summary>
            /// Central-difference derivatives of UV with respect to the face's two plane
            /// coordinates, taken with step h. Each result's x is the change in u and its y is the
            /// change in v.
            /// </summary>
            public void Derivatives(Vector2 q, float h, out Vector2 duDa, out Vector2 duDb)
            {
                Vector2 left, right, below, above, unusedA, unusedB;
                Vector4 unusedTangent;
                Sample(q - new Vector2(h, 0f), out left, out unusedA, out unusedTangent);
                Sample(q + new Vector2(h, 0f), out right, out unusedB, out unusedTangent);
                duDa = (right - left) / (2f * h);
                Sample(q - new Vector2(0f, h), out below, out unusedA, out unusedTangent);
                Sample(q + new Vector2(0f, h), out above, out unusedB, out unusedTangent);
                duDb = (above - below) / (2f * h);
            }
        }

        // A source part split into its axis-aligned faces, in world metres.
        private sealed class Finish
        {
            /// <summary>
            /// TopY, BottomY, XRange and DRange are the source mesh's bounding extents after
            /// scaling by 16. DRange holds the z extent.
            /// </summary>
            public Face Top;
            public Face Front;
            public Face Back;
            public Face East;
            public Face West;
            public float TopY;
            public float BottomY;
            public Vector2 XRange;
            public Vector2 DRange;

            /// <summary>
            /// Each triangle is sorted into a face by its first corner's normal alone. A component
            /// beyond 0.9 decides, and triangles matching none of the five faces are dropped. Front
            /// means facing −z.
            /// </summary>
            public static Finish Of(BuildingPackage.Part part)
            {
                Mesh mesh = part.Mesh;
                Vector3[] vertices = mesh.vertices;
                Vector3[] normals = mesh.normals;
                Vector4[] tangents = mesh.tangents;
                var uvs = new List<Vector2>();
                var uvs2 = new List<Vector2>();
                mesh.GetUVs(0, uvs);
                mesh.GetUVs(2, uvs2);
                int[] triangles = mesh.triangles;
                var finish = new Finish
                {
                    Top = new Face(p => new Vector2(p.x, p.z)),
                    Back = new Face(p => new Vector2(p.x, p.y)),
                    Front = new Face(p => new Vector2(p.x, p.y)),
                    East = new Face(p => new Vector2(p.z, p.y)),
                    West = new Face(p => new Vector2(p.z, p.y))
                };

                float topY = float.MinValue;
                float bottomY = float.MaxValue;
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minZ = float.MaxValue;
                float maxZ = float.MinValue;
                foreach (Vector3 vertex in vertices)
                {
                    topY = Mathf.Max(topY, vertex.y * 16f);
                    bottomY = Mathf.Min(bottomY, vertex.y * 16f);
                    minX = Mathf.Min(minX, vertex.x * 16f);
                    maxX = Mathf.Max(maxX, vertex.x * 16f);
                    minZ = Mathf.Min(minZ, vertex.z * 16f);
                    maxZ = Mathf.Max(maxZ, vertex.z * 16f);
                }
                finish.TopY = topY;
                finish.BottomY = bottomY;
                finish.XRange = new Vector2(minX, maxX);
                finish.DRange = new Vector2(minZ, maxZ);

                for (int index = 0; index < triangles.Length; index += 3)
                {
                    var tri = new SrcVert[3];
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int vertex = triangles[index + corner];
                        // Tangents and either UV set default when the mesh's arrays do not match
                        // the vertex count.
                        tri[corner] = new SrcVert
                        {
                            P = vertices[vertex] * 16f,
                            N = normals[vertex],
                            T = tangents.Length == vertices.Length ? tangents[vertex] : new Vector4(1f, 0f, 0f, 1f),
                            UV = uvs.Count == vertices.Length ? uvs[vertex] : Vector2.zero,
                            UV2 = uvs2.Count == vertices.Length ? uvs2[vertex] : Vector2.zero
                        };
                    }
                    Vector3 normal = tri[0].N;
                    Face face = null;
                    if (normal.y > 0.9f)
                    {
                        face = finish.Top;
                    }
                    else if (normal.z < -0.9f)
                    {
                        face = finish.Front;
                    }
                    else if (normal.z > 0.9f)
                    {
                        face = finish.Back;
                    }
                    else if (normal.x > 0.9f)
                    {
                        face = finish.East;
                    }
                    else if (normal.x < -0.9f)
                    {
                        face = finish.West;
                    }
                    if (face != null)
                    {
                        face.Tris.Add(tri);
                    }
                }
                return finish;
            }
        }

        // The front profile, falling linearly to nothing at the building plane.
        private sealed class Surface
        {
            /// <summary>
            /// Xs must be ascending for the binary searches below, which Simplify's sorted indices
            /// guarantee.
            /// </summary>
            public readonly float[] Xs;
            public readonly float[] Hs;
            public readonly float Plane;
            public readonly float Front;

            public Surface(float[] xs, float[] hs, float plane, float front)
            {
                Xs = xs;
                Hs = hs;
                Plane = plane;
                Front = front;
            }

            /// <summary>
            /// Piecewise-linear interpolation, clamped to the end values. For example, Xs [0, 2]
            /// and Hs [0, 0.4] give 0.2 at x = 1.
            /// </summary>
            public float Profile(float x)
            {
                if (x <= Xs[0])
                {
                    return Hs[0];
                }
                if (x >= Xs[Xs.Length - 1])
                {
                    return Hs[Hs.Length - 1];
                }
                int index = Array.BinarySearch(Xs, x);
                if (index >= 0)
                {
                    return Hs[index];
                }
                index = ~index;
                float fraction = (x - Xs[index - 1]) / (Xs[index] - Xs[index - 1]);
                return Hs[index - 1] + fraction * (Hs[index] - Hs[index - 1]);
            }

            /// <summary>
            /// T is 1 at the front edge and 0 at the building plane. It goes negative beyond the
            /// plane.
            /// </summary>
            public float T(float y)
            {
                return (Plane - y) / (Plane - Front);
            }

            public float Height(float x, float y)
            {
                return T(y) * Profile(x);
            }

            /// <summary>
            /// Inside a segment this is that segment's slope. Exactly on an interior break it takes
            /// the segment to the right. At or beyond the ends it is 0, matching the clamped
            /// Profile.
            /// </summary>
            public float SlopeX(float x)
            {
                if (x <= Xs[0] || x >= Xs[Xs.Length - 1])
                {
                    return 0f;
                }
                int index = Array.BinarySearch(Xs, x);
                if (index < 0)
                {
                    index = ~index;
                }
                else
                {
                    index = Mathf.Min(index + 1, Xs.Length - 1);
                }
                return (Hs[index] - Hs[index - 1]) / (Xs[index] - Xs[index - 1]);
            }
        }

        private sealed class Buf
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector4> T = new List<Vector4>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<Vector2> UV2 = new List<Vector2>();
            public readonly List<int> I = new List<int>();

            /// <summary>
            /// Returns the new vertex's index.
            /// </summary>
            public int Add(Vector3 p, Vector3 n, Vector4 t, Vector2 uv, Vector2 uv2)
            {
                V.Add(p);
                N.Add(n);
                T.Add(t);
                UV.Add(uv);
                UV2.Add(uv2);
                return V.Count - 1;
            }

            // Adds a triangle wound so that it faces outward.
            public void Tri(int a, int b, int c, Vector3 outward)
            {
                // When the triangle's cross product points against outward, b and c are swapped so
                // that the front face looks outward.
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), outward) < 0f)
                {
                    int swap = b;
                    b = c;
                    c = swap;
                }
                I.Add(a);
                I.Add(b);
                I.Add(c);
            }
        }

        /// <summary>
        /// Idx is indexed [column, row], matching Xs and Ys.
        /// </summary>
        private sealed class Grid
        {
            public float[] Xs;
            public float[] Ys;
            public int[,] Idx;
        }
    }
}
