// A stand-in for the Unity engine's API (not the engine): how Resources turns a Wavefront OBJ text file (.obj) into a
// Mesh, as Unity's model importer would: OBJ is right-handed, so x is mirrored and the winding reversed; polygons are
// fanned into triangles; each distinct position/uv/normal corner becomes one vertex; normals are computed when the file
// gives none. Lines other than v, vt, vn and f (o, g, s, usemtl, comments) are ignored. Loaded as a GameObject, the
// file is a model prefab holding that mesh.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Resources
    {
        static void RegisterMeshLoader(Dictionary<Type, Func<string, string, Object>> loaders)
        {
            loaders[typeof(Mesh)] = (path, file) =>
                string.Equals(Path.GetExtension(file), ".obj", StringComparison.OrdinalIgnoreCase) ? ReadObj(File.ReadAllLines(file)) : null;
            loaders[typeof(GameObject)] = (path, file) =>
                string.Equals(Path.GetExtension(file), ".obj", StringComparison.OrdinalIgnoreCase) ? ObjModel(file) : null;
        }

        /// <summary>A model file as a prefab, the way Unity imports one: an object outside the scene (Instantiate makes the
        /// scene's copies) holding the mesh in a MeshFilter and a MeshRenderer.</summary>
        static GameObject ObjModel(string file)
        {
            var model = new GameObject(Path.GetFileNameWithoutExtension(file));
            GameObject.All.Remove(model);
            model.AddComponent<MeshFilter>().sharedMesh = ReadObj(File.ReadAllLines(file));
            model.AddComponent<MeshRenderer>();
            return model;
        }

        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        internal static Mesh ReadObj(string[] lines)
        {
            var pos = new List<Vector3>();
            var tex = new List<Vector2>();
            var nrm = new List<Vector3>();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var corners = new Dictionary<string, int>();
            var tris = new List<int>();
            foreach (string raw in lines)
            {
                string[] t = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                switch (t[0])
                {
                    case "v": pos.Add(new Vector3(-F(t[1]), F(t[2]), F(t[3]))); break;
                    case "vt": tex.Add(new Vector2(F(t[1]), F(t[2]))); break;
                    case "vn": nrm.Add(new Vector3(-F(t[1]), F(t[2]), F(t[3]))); break;
                    case "f":
                        var face = new int[t.Length - 1];
                        for (int k = 1; k < t.Length; k++)
                        {
                            if (!corners.TryGetValue(t[k], out int index))
                            {
                                // "p", "p/u", "p//n" or "p/u/n"; 1-based, or negative from the end.
                                string[] c = t[k].Split('/');
                                verts.Add(pos[Index(c[0], pos.Count)]);
                                uvs.Add(c.Length > 1 && c[1].Length > 0 ? tex[Index(c[1], tex.Count)] : Vector2.zero);
                                normals.Add(c.Length > 2 && c[2].Length > 0 ? nrm[Index(c[2], nrm.Count)] : Vector3.zero);
                                corners[t[k]] = index = verts.Count - 1;
                            }
                            face[k - 1] = index;
                        }
                        for (int k = 1; k + 1 < face.Length; k++) { tris.Add(face[0]); tris.Add(face[k + 1]); tris.Add(face[k]); }
                        break;
                }
            }
            var mesh = new Mesh { indexFormat = verts.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(verts);
            if (tex.Count > 0) mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            if (nrm.Count > 0) mesh.SetNormals(normals); else mesh.RecalculateNormals();
            return mesh;
        }

        static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i > 0 ? i - 1 : count + i;
        }
    }
}
