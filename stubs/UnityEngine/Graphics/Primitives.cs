// A stand-in for the Unity engine's API (not the engine): GameObject.CreatePrimitive with the engine's primitive shapes
// and sizes, each with a MeshFilter, a MeshRenderer with a default lit material, and a collider (a box for the cube,
// the mesh itself for the others; the engine gives the capsule a capsule collider).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
                s_primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_defaultMaterial == null)
                s_defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            switch (type)
            {
                case PrimitiveType.Quad:
                    // 1x1 in the XY plane, facing -Z.
                    Face(v, n, uv, tris, Vector3.zero, Vector3.right, Vector3.up, Vector3.back);
                    break;
                case PrimitiveType.Cube:
                    // 1x1x1 about the origin, 4 vertices per face.
                    foreach (var f in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
                    {
                        Vector3 a = f.y != 0f ? Vector3.right : Vector3.up;
                        Face(v, n, uv, tris, f * 0.5f, Vector3.Cross(f, a), a, f);
                    }
                    break;
                case PrimitiveType.Plane:
                    // 10x10 in the XZ plane facing +Y, 10x10 cells.
                    for (int j = 0; j <= 10; j++)
                        for (int i = 0; i <= 10; i++)
                        {
                            v.Add(new Vector3(5f - i, 0f, 5f - j)); n.Add(Vector3.up); uv.Add(new Vector2(i / 10f, j / 10f));
                        }
                    for (int j = 0; j < 10; j++)
                        for (int i = 0; i < 10; i++)
                        {
                            int a = j * 11 + i;
                            tris.AddRange(new[] { a, a + 11, a + 12, a, a + 12, a + 1 });
                        }
                    break;
                default:
                    Capsule(v, n, uv, tris);
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            return mesh;
        }

        // A unit square centred on c, spanned by right and up, whose front faces along normal (normal = Cross(up, right)).
        static void Face(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris, Vector3 c, Vector3 right, Vector3 up, Vector3 normal)
        {
            int b = v.Count;
            v.Add(c - right * 0.5f - up * 0.5f); v.Add(c + right * 0.5f - up * 0.5f);
            v.Add(c - right * 0.5f + up * 0.5f); v.Add(c + right * 0.5f + up * 0.5f);
            for (int k = 0; k < 4; k++) n.Add(normal);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f));
            tris.AddRange(new[] { b, b + 3, b + 1, b + 3, b, b + 2 });
        }

        // Height 2 along Y, radius 0.5: two hemispheres 1 apart, 24 segments around, 8 rings per hemisphere.
        static void Capsule(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris)
        {
            const int Seg = 24, Half = 8;
            int rows = 2 * (Half + 1);
            for (int r = 0; r < rows; r++)
            {
                bool top = r <= Half;
                float theta = (top ? r : r - 1) * Mathf.PI * 0.5f / Half;
                float y = Mathf.Cos(theta), s = Mathf.Sin(theta);
                for (int k = 0; k <= Seg; k++)
                {
                    float phi = k * 2f * Mathf.PI / Seg;
                    var dir = new Vector3(s * Mathf.Cos(phi), y, s * Mathf.Sin(phi));
                    v.Add(dir * 0.5f + new Vector3(0f, top ? 0.5f : -0.5f, 0f));
                    n.Add(dir);
                    uv.Add(new Vector2((float)k / Seg, 1f - (float)r / (rows - 1)));
                }
            }
            for (int r = 0; r + 1 < rows; r++)
                for (int k = 0; k < Seg; k++)
                {
                    int a = r * (Seg + 1) + k, b = a + Seg + 1;
                    tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
        }
    }
}
