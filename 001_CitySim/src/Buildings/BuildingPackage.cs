using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.Buildings
{
    /// <summary>
    /// One building package under Resources/Buildings/&lt;Folder&gt;/, read by its own readers
    /// and spawned as a GameObject tree. The package frame is the model's: one unit is one 16 m
    /// tile, y up, the origin at the footprint's centre on the floor, the front facing -z.
    /// Files, beside manifest.json unless said otherwise:
    /// <list type="bullet">
    /// <item>manifest.json: asset_id (the id asked for), footprint_tiles, catalogue, maps (texture
    /// files, relative to the folder), material_notes (atlas roles), and for this loader
    /// lod_screen_heights, ground_clearance_m, parts [{name, role}] and attachments [{name,
    /// position}].</item>
    /// <item>meshes, one file each, named as the model's nodes: &lt;id&gt;_LOD0..2 (required),
    /// &lt;id&gt;_glass_LOD0..2 (optional, all three), &lt;id&gt;_selection (optional picking mesh),
    /// one per part (its name, &lt;id&gt;_LOD&lt;n&gt;_&lt;tail&gt;), and the frontage's core and piece
    /// meshes.</item>
    /// <item>atlas-layout.json beside the basecolor map; abandoned-parameters.json at the package
    /// root (the folder's first part); optional panes.json, pane-grid.json, two-sided.json and
    /// frontage.json (the cut manifest of a split house).</item>
    /// </list>
    /// </summary>
    public sealed class BuildingPackage
    {
        /// <summary>Metres per package unit.</summary>
        const float TileMetres = 16f;

        // Default LOD screen heights (LOD0 to LOD1, LOD1 to LOD2, LOD2 to culled) per family, until
        // the family's packages carry accepted ones. Callers clone them before use.
        public static readonly float[] HouseProvisionalTransitions = { 0.15f, 0.06f, 0.008f };
        public static readonly float[] CommercialProvisionalTransitions = { 0.15f, 0.06f, 0.008f };
        public static readonly float[] ResidentialProvisionalTransitions = { 0.15f, 0.06f, 0.008f };
        public static readonly float[] CivicProvisionalTransitions = { 0.15f, 0.06f, 0.008f };

        public string Folder { get; private set; }
        /// <summary>The model's name, which is the asset id; part and LOD nodes start with it.</summary>
        public string MeshName { get; private set; }
        /// <summary>The shared atlas material of the body and the parts.</summary>
        public Material Material { get; private set; }
        public Mesh[] Lods { get; private set; }
        /// <summary>The body without the sloped foot (a split house's core); null otherwise.</summary>
        public Mesh[] CoreLods { get; private set; }
        /// <summary>Null when the package has no glass.</summary>
        public Mesh[] GlassLods { get; private set; }
        /// <summary>Picking mesh; null when the package ships none.</summary>
        public Mesh Selection { get; private set; }
        public int FootprintTiles { get; private set; }
        /// <summary>Screen heights of the three LOD transitions, read by Spawn.</summary>
        public float[] LodTransitions;
        /// <summary>Lift of the floor above the ground datum; Spawn raises the model by it.</summary>
        public float GroundClearanceMetres;
        /// <summary>Null when the manifest declares no atlas roles.</summary>
        public AtlasRoles Atlas { get; private set; }
        public PaneList Panes { get; private set; }
        /// <summary>The window openings (the pane library), with the window group of each.</summary>
        public PaneList Openings { get { return Panes; } }
        public PlantRects Plants { get; private set; }
        public HouseFrontageData Frontage { get; private set; }
        /// <summary>The frontage is a separate piece (the package has a cut manifest).</summary>
        public bool IsSplit { get { return Frontage != null; } }
        /// <summary>Per LOD, per frontage piece: its mesh and the matrix into the package frame.</summary>
        public Mesh[][] PieceMeshes { get; private set; }
        public Matrix4x4[][] PieceMatrices { get; private set; }
        public Part[] Parts { get; private set; }
        /// <summary>Attachment points by name, in package units.</summary>
        public readonly Dictionary<string, Vector3> Attachments = new Dictionary<string, Vector3>();
        /// <summary>The main entrance attachment; null when the package declares none.</summary>
        public Transform Attachment { get; private set; }

        Material _glassMaterial;
        Mesh[] _sheetLods;
        Material _sheetMaterial;
        readonly List<MeshRenderer> _sheetRenderers = new List<MeshRenderer>();
        readonly Mesh[] _merged = new Mesh[3];

        /// <summary>An animatable or removable node of the model, drawn at one LOD.</summary>
        public sealed class Part
        {
            public readonly string Name;
            public readonly string Role;
            public readonly int Lod;
            public readonly Mesh Mesh;

            public Part(string name, string role, int lod, Mesh mesh)
            {
                Name = name; Role = role; Lod = lod; Mesh = mesh;
            }

            /// <summary>Where the part goes so that its foot reaches the ground, groundMetres
            /// relative to the floor: a part with height keeps its top and stretches down (or
            /// shrinks up) to the ground; a flat one, or one wholly below the ground, is moved.</summary>
            public void Seat(float groundMetres, out Vector3 localPos, out Vector3 localScale)
            {
                float ground = groundMetres / TileMetres;
                float bottom = Mesh.bounds.min.y, top = Mesh.bounds.max.y;
                if (top - bottom < 1e-5f || ground >= top)
                {
                    localPos = new Vector3(0f, ground - bottom, 0f);
                    localScale = Vector3.one;
                    return;
                }
                float s = (top - ground) / (top - bottom);
                localPos = new Vector3(0f, top - s * top, 0f);
                localScale = new Vector3(1f, s, 1f);
            }
        }

        [Serializable] sealed class PartEntry { public string name; public string role; }
        [Serializable] sealed class AttachmentEntry { public string name; public float[] position; }

        /// <summary>The manifest keys this loader reads beside PackageManifest's.</summary>
        [Serializable]
        sealed class Model
        {
            public float[] lod_screen_heights;
            public float ground_clearance_m = float.NaN;
            public PartEntry[] parts;
            public AttachmentEntry[] attachments;
        }

        /// <summary>
        /// A Resources path: backslashes made slashes, "." and "dir/.." dropped, the file
        /// extension cut. "Buildings/A/output/../textures/atlas-layout.json" gives
        /// "Buildings/A/textures/atlas-layout".
        /// </summary>
        public static string ResourcePath(string path)
        {
            var parts = new List<string>();
            foreach (string s in path.Replace('\\', '/').Split('/'))
            {
                if (s.Length == 0 || s == ".") continue;
                if (s == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..") parts.RemoveAt(parts.Count - 1);
                else parts.Add(s);
            }
            string joined = string.Join("/", parts);
            int dot = joined.LastIndexOf('.');
            return dot > joined.LastIndexOf('/') ? joined.Substring(0, dot) : joined;
        }

        static string Text(string path)
        {
            var asset = Resources.Load<TextAsset>(ResourcePath(path));
            return asset != null ? asset.text : null;
        }

        static Mesh Need(string root, string name)
        {
            var mesh = string.IsNullOrEmpty(name) ? null : Resources.Load<Mesh>(ResourcePath(root + name));
            if (mesh == null) throw new Exception(root + (name ?? "(unnamed)") + ": mesh not found");
            return mesh;
        }

        /// <summary>The three meshes &lt;prefix&gt;0..2; null when the first is absent and
        /// optional, an exception when a required or partly present set is incomplete.</summary>
        static Mesh[] Levels(string root, string prefix, bool required)
        {
            if (!required && Resources.Load<Mesh>(ResourcePath(root + prefix + "0")) == null) return null;
            var lods = new Mesh[3];
            for (int l = 0; l < 3; l++) lods[l] = Need(root, prefix + l);
            return lods;
        }

        /// <summary>Reads the package in Resources/Buildings/&lt;folder&gt;/ whose asset id is id.
        /// Throws when the folder holds no manifest, when a reader refuses a file, or when a
        /// file the manifest names is missing.</summary>
        public static BuildingPackage Load(string folder, string id)
        {
            string root = "Buildings/" + folder + "/";
            string manifestJson = Text(root + "manifest.json");
            if (manifestJson == null) throw new Exception(root + "manifest.json not found");
            PackageManifest manifest = PackageManifest.Parse(manifestJson);
            if (manifest == null) throw new Exception(root + "manifest.json cannot be read");
            if (manifest.asset_id != id) throw new Exception(root + "manifest.json is the package " + manifest.asset_id + ", not " + id);
            if (manifest.footprint_tiles == null || manifest.footprint_tiles.Length == 0)
                throw new Exception(root + "manifest.json gives no footprint_tiles");
            Model model = JsonUtility.FromJson<Model>(manifestJson);

            var p = new BuildingPackage { Folder = folder, MeshName = id };
            foreach (int t in manifest.footprint_tiles) p.FootprintTiles = Mathf.Max(p.FootprintTiles, t);
            if (p.FootprintTiles < 1) throw new Exception(root + "manifest.json gives no positive footprint_tiles");
            float[] heights = model.lod_screen_heights;
            if (heights != null && heights.Length != 3) throw new Exception(root + "manifest.json: lod_screen_heights must hold 3 numbers");
            p.LodTransitions = (float[])(heights ?? ResidentialProvisionalTransitions).Clone();
            p.GroundClearanceMetres = float.IsNaN(model.ground_clearance_m) ? FootprintFit.LiftM : model.ground_clearance_m;

            p.Lods = Levels(root, id + "_LOD", true);
            p.GlassLods = Levels(root, id + "_glass_LOD", false);
            p.Selection = Resources.Load<Mesh>(ResourcePath(root + id + "_selection"));

            p.Material = new Material(Shader.Find("CitySim/Building")) { name = id };
            string[] maps = { "basecolor", "normal", "mask", "emission" };
            string[] props = { "_BaseMap", "_NormalMap", "_MaskMap", "_EmissionMap" };
            for (int i = 0; i < maps.Length; i++)
            {
                string file = manifest.maps.Get(maps[i]);
                if (string.IsNullOrEmpty(file)) continue;
                var tex = Resources.Load<Texture2D>(ResourcePath(root + file));
                if (tex == null) throw new Exception(root + "manifest.json names the " + maps[i] + " map " + file + ", which is not there");
                p.Material.SetTexture(props[i], tex);
            }
            if (p.GlassLods != null)
            {
                p._glassMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = id + " glass", color = new Color(0.55f, 0.65f, 0.7f, 0.35f), renderQueue = 3000 };
                p._glassMaterial.SetFloat("_Surface", 1f);
            }

            // The atlas layout lies beside the basecolor map it describes.
            string basecolor = manifest.maps.basecolor ?? "";
            string layout = Text(root + basecolor.Substring(0, basecolor.LastIndexOf('/') + 1) + "atlas-layout.json");
            string parameters = Text("Buildings/" + folder.Split('/')[0] + "/abandoned-parameters.json");
            string problem;
            p.Atlas = AtlasRoles.Parse(manifestJson, layout, out problem);
            if (problem != null) throw new Exception(root + "manifest.json: " + problem);
            if (p.Atlas != null)
            {
                List<string> problems = p.Atlas.ReadGround(manifestJson, layout, parameters);
                problems.AddRange(p.Atlas.CheckDeclarations(manifestJson, parameters, p.Atlas.Ground));
                if (problems.Count > 0) throw new Exception(root + ": " + string.Join("; ", problems.ToArray()));
                p.Atlas.ApplyTo(p.Material);
            }
            p.Panes = PaneList.Parse(Text(root + "panes.json"), manifest.catalogue.wealth_tier);
            if (p.Panes != null) p.Panes.ApplyTo(p.Material, parameters);
            string grid = Text(root + "pane-grid.json");
            PaneGrid panes = grid != null ? PaneGrid.Parse(grid) : null;
            if (panes != null) panes.ApplyTo(p.Material);
            p.Plants = layout != null ? PlantRects.Parse(layout) : null;
            if (p.Plants != null) p.Plants.ApplyTo(p.Material);

            TwoSidedSheets sheets = TwoSidedSheets.Parse(Text(root + "two-sided.json"), layout);
            if (sheets != null)
            {
                // Each LOD keeps its plain share in submesh 0; the sided share is drawn by a second
                // renderer with a copy of the material that culls nothing.
                p._sheetLods = new Mesh[3];
                for (int l = 0; l < 3; l++)
                {
                    int[] perRule;
                    Mesh split = sheets.Split(p.Lods[l], out perRule);
                    Mesh sheet = UnityEngine.Object.Instantiate(split);
                    sheet.name = split.name + "_sheets";
                    sheet.subMeshCount = 1;
                    sheet.SetTriangles(new List<int>(split.GetTriangles(1)), 0);
                    p.Lods[l] = split;
                    p._sheetLods[l] = sheet;
                }
                p.SyncSheetMaterial();
            }

            string cut = Text(root + "frontage.json");
            if (cut != null)
            {
                p.Frontage = HouseFrontageData.Parse(cut);
                p.CoreLods = new Mesh[3];
                p.PieceMeshes = new Mesh[3][];
                p.PieceMatrices = new Matrix4x4[3][];
                for (int l = 0; l < 3; l++)
                {
                    p.CoreLods[l] = Need(root, p.Frontage.CoreNode[l]);
                    var pieces = p.Frontage.Pieces[l];
                    p.PieceMeshes[l] = new Mesh[pieces.Count];
                    p.PieceMatrices[l] = new Matrix4x4[pieces.Count];
                    // The piece meshes are authored in the package frame.
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        p.PieceMeshes[l][i] = Need(root, pieces[i].Mesh);
                        p.PieceMatrices[l][i] = Matrix4x4.identity;
                    }
                }
            }

            var parts = new List<Part>();
            if (model.parts != null)
                foreach (PartEntry e in model.parts)
                {
                    // Part nodes are <id>_LOD<n>_<tail>; the tail starts 6 characters after "_LOD".
                    string head = id + "_LOD";
                    int lod = e.name != null && e.name.Length > head.Length + 2 && e.name.StartsWith(head, StringComparison.Ordinal)
                        && e.name[head.Length + 1] == '_' ? e.name[head.Length] - '0' : -1;
                    if (lod < 0 || lod > 2) throw new Exception(root + "manifest.json: part " + e.name + " is not named " + id + "_LOD<0-2>_<name>");
                    parts.Add(new Part(e.name, e.role ?? "", lod, Need(root, e.name)));
                }
            p.Parts = parts.ToArray();

            if (model.attachments != null)
            {
                GameObject holder = null;
                foreach (AttachmentEntry a in model.attachments)
                {
                    if (string.IsNullOrEmpty(a.name) || a.position == null || a.position.Length != 3)
                        throw new Exception(root + "manifest.json: attachment " + a.name + " needs a name and a position of 3 numbers");
                    var at = new Vector3(a.position[0], a.position[1], a.position[2]);
                    p.Attachments[a.name] = at;
                    // The first entrance is the main one; it stands as a node of the model, as an
                    // imported model's empties do.
                    if (p.Attachment != null || a.name.IndexOf("entrance", StringComparison.Ordinal) < 0) continue;
                    holder = new GameObject(id) { hideFlags = HideFlags.HideAndDontSave };
                    holder.SetActive(false);
                    var node = new GameObject(a.name);
                    node.transform.SetParent(holder.transform, false);
                    node.transform.localPosition = at;
                    p.Attachment = node.transform;
                }
            }
            return p;
        }

        /// <summary>Triangles drawn at a LOD: the body, its glass and the parts of that LOD.</summary>
        public int TrianglesOfLod(int lod)
        {
            int n = Lods[lod].triangles.Length / 3;
            if (GlassLods != null) n += GlassLods[lod].triangles.Length / 3;
            if (_sheetLods != null) n += _sheetLods[lod].triangles.Length / 3;
            foreach (Part part in Parts) if (part.Lod == lod) n += part.Mesh.triangles.Length / 3;
            return n;
        }

        /// <summary>The body of a LOD with every part of that LOD merged in, as one submesh
        /// (positions, normals and UV channels 0 and 2); made once per LOD.</summary>
        public Mesh MergedLod(int lod)
        {
            if (_merged[lod] != null) return _merged[lod];
            var sources = new List<Mesh> { Lods[lod] };
            foreach (Part part in Parts) if (part.Lod == lod) sources.Add(part.Mesh);
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv0 = new List<Vector2>();
            var uv2 = new List<Vector2>();
            var tris = new List<int>();
            var buf = new List<Vector2>();
            foreach (Mesh m in sources)
            {
                int first = v.Count, count = m.vertexCount;
                v.AddRange(m.vertices);
                Vector3[] normals = m.normals;
                for (int i = 0; i < count; i++) n.Add(normals.Length == count ? normals[i] : Vector3.up);
                m.GetUVs(0, buf);
                for (int i = 0; i < count; i++) uv0.Add(buf.Count == count ? buf[i] : Vector2.zero);
                m.GetUVs(2, buf);
                for (int i = 0; i < count; i++) uv2.Add(buf.Count == count ? buf[i] : Vector2.zero);
                foreach (int t in m.triangles) tris.Add(first + t);
            }
            var mesh = new Mesh { name = MeshName + "_LOD" + lod + "_merged", indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(2, uv2);
            mesh.SetTriangles(tris, 0);
            return _merged[lod] = mesh;
        }

        /// <summary>Brings the two-sided sheets' material up to the package material, with
        /// culling off; nothing for a package without sheets.</summary>
        public void SyncSheetMaterial()
        {
            if (_sheetLods == null) return;
            Material old = _sheetMaterial;
            _sheetMaterial = new Material(Material) { name = MeshName + " two-sided" };
            _sheetMaterial.SetFloat("_Cull", 0f);
            _sheetRenderers.RemoveAll(r => r == null);
            foreach (MeshRenderer r in _sheetRenderers) r.sharedMaterial = _sheetMaterial;
            if (old != null) UnityEngine.Object.Destroy(old);
        }

        static MeshRenderer Child(Transform parent, string name, Mesh mesh, Material material, int lod)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            // The coarsest level casts no shadow.
            r.shadowCastingMode = lod < 2 ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return r;
        }

        /// <summary>
        /// Builds the building under parent: a root at pos raised by the ground clearance and turned
        /// 180 + 90 * yawSteps degrees (yaw 0 faces world +z), holding the three LOD bodies, the
        /// glass, the two-sided sheets and the parts that include admits (the ground parts only when
        /// ground is set) in a LODGroup at LodTransitions, a mesh collider (the selection mesh, else
        /// LOD0) and an initialised BuildingInstance.
        /// </summary>
        public BuildingInstance Spawn(Transform parent, Vector3 pos, int yawSteps, string name,
            Func<Part, bool> include = null, bool ground = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(pos + new Vector3(0f, GroundClearanceMetres / TileMetres, 0f),
                Quaternion.Euler(0f, 180f + 90f * yawSteps, 0f));
            var bodies = new MeshRenderer[3];
            MeshRenderer[] glass = GlassLods != null ? new MeshRenderer[3] : null;
            var levels = new List<Renderer>[3];
            var sheets = new List<MeshRenderer>();
            for (int l = 0; l < 3; l++)
            {
                bodies[l] = Child(go.transform, MeshName + "_LOD" + l, Lods[l], Material, l);
                levels[l] = new List<Renderer> { bodies[l] };
                if (glass != null)
                {
                    glass[l] = Child(go.transform, MeshName + "_glass_LOD" + l, GlassLods[l], _glassMaterial, l);
                    levels[l].Add(glass[l]);
                }
                if (_sheetLods != null)
                {
                    MeshRenderer s = Child(go.transform, MeshName + "_sheets_LOD" + l, _sheetLods[l], _sheetMaterial, l);
                    levels[l].Add(s);
                    sheets.Add(s);
                }
            }
            var parts = new List<BuildingInstance.PartInstance>();
            foreach (Part part in Parts)
            {
                if ((!ground && part.Role == "ground") || (include != null && !include(part))) continue;
                MeshRenderer r = Child(go.transform, part.Name, part.Mesh, Material, part.Lod);
                levels[part.Lod].Add(r);
                parts.Add(new BuildingInstance.PartInstance { Part = part, Renderer = r });
            }
            var group = go.AddComponent<LODGroup>();
            var lods = new LOD[3];
            for (int l = 0; l < 3; l++) lods[l] = new LOD(LodTransitions[l], levels[l].ToArray());
            group.SetLODs(lods);
            group.RecalculateBounds();
            go.AddComponent<MeshCollider>().sharedMesh = Selection != null ? Selection : Lods[0];
            _sheetRenderers.AddRange(sheets);
            var inst = go.AddComponent<BuildingInstance>();
            inst.Init(bodies, glass, parts.ToArray(), _sheetLods != null ? this : null);
            foreach (MeshRenderer s in sheets) inst.AddExtra(s);
            return inst;
        }
    }
}
