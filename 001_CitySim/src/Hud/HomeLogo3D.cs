/*
 * Builds a 3D title logo in front of a camera and animates it. Create loads the prefab, and Build
 * sets up the materials, a gradient backdrop sheet, a vertex cloud used for fitting, and vehicle
 * and crane rigs from JSON metadata. Place sets the logo's distance and centring from the
 * projected silhouette and records OutlineBox, which HitTest reads. Update re-places the logo when
 * the camera aspect changes, eases zoom, hover and press, and poses the vehicles, ship and crane
 * from unscaled time. Freeze detaches the logo, after which placement and hit tests do nothing;
 * OnDestroy frees the materials and the backdrop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CitySim.Hud
{
    // 3D title logo shown in front of the home-screen camera over a gradient backdrop. The tarmac
    // parts share one material, the "letters" layer a second, and vehicles, a ship and a crane
    // inside the model are animated.
    public sealed class HomeLogo3D : MonoBehaviour
    {
        /// <summary>
        /// Both constants hold the same path: Create loads it as a GameObject and Build loads it as
        /// a TextAsset, so the asset type is what separates the model from its JSON metadata.
        /// </summary>
        public const string FbxResource = "UI/Title/logo3d";
        public const string MetaResource = "UI/Title/logo3d";

        // Starting pose in degrees.
        public const float DefaultAzimuth = 0f;
        /// <summary>
        /// Seeds _elevation, the X Euler angle that Place applies to the logo's pivot; SetView
        /// replaces it at runtime.
        /// </summary>
        public const float DefaultElevation = -14f;
        public const float DefaultRoll = 0f;

        /// <summary>
        /// Applied to the model root's scale. The bounds and silhouette are kept in unscaled root
        /// space, so Place multiplies both the centring offset and the fitting distance by this
        /// factor.
        /// </summary>
        public const float WorldScale = 1.46f;

        // Distance added behind the logo's farthest corner for the backdrop, and the viewport
        // fraction the logo outline may fill.
        public const float BackdropMargin = 3f;
        /// <summary>
        /// Place compares projected spans against these fractions: the wider of width/LogoMaxW and
        /// height/LogoMaxH decides the distance.
        /// </summary>
        public const float LogoMaxW = 0.7f;
        public const float LogoMaxH = 0.7f;
        public const float LogoCentreTop = 0.5f;

        // Debug: backdrop tuning tools (off by default).
        public static bool DebugNoBackdrop;   // kill the backdrop entirely
        /// <summary>
        /// Applied after Place's clamp, so it can exceed the 400 and half-far-clip limits.
        /// </summary>
        public static float DebugBackdropFar; // >0: pin the backdrop's distance (override the clamp)

        // Debug: fit from the mesh bounds' corners even where the vertices are readable.
        public static bool DebugForceBoundsFit;
        /// <summary>
        /// Fed to the parts material's _Tarmac colour in Build.
        /// </summary>
        public static readonly Color32 TarmacGrey = new Color32(141, 144, 152, 255);
        // Backdrop gradient stops. 1 is top.
        private static readonly Stop[] BackdropStops = new[]
        {
            new Stop(0.000f,  82, 137, 192), new Stop(0.067f,  86, 136, 193), new Stop(0.200f,  84, 137, 193),
            new Stop(0.333f,  84, 137, 192), new Stop(0.500f,  85, 137, 192), new Stop(0.633f,  92, 138, 188),
            new Stop(0.750f,  87, 137, 193), new Stop(0.835f,  86, 137, 194), new Stop(0.858f,  85, 137, 192),
            new Stop(0.8592f, 203, 242, 253), new Stop(0.900f, 188, 226, 254), new Stop(0.933f, 174, 212, 254),
            new Stop(0.967f, 160, 197, 245), new Stop(1.000f, 151, 189, 236),
        };
        /// <summary>
        /// Build maps x in 0..1 to sheet height (2x-1)/1.05, so 0 becomes -0.952 and 1 becomes
        /// +0.952. The stops at 0.858 and 0.8592 are 0.0012 apart, which gives a near-hard colour
        /// edge between the blue and the pale band.
        /// </summary>
        private struct Stop { public float x; public Color32 c; public Stop(float x, byte r, byte g, byte b) { this.x = x; c = new Color32(r, g, b, 255); } }
        /// <summary>
        /// Static and overwritten by each Build, so they report the most recently built logo.
        /// </summary>
        public static int LastTriangles;
        public static int LastRenderers;

        /// <summary>
        /// Cached IDs serve the per-frame SetVector calls and SetBackdropAlpha.
        /// </summary>
        private static readonly int UpDirId = Shader.PropertyToID("_UpDir");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int LiftId = Shader.PropertyToID("_Lift");

        /// <summary>
        /// JsonUtility fills these by field name. s is a fraction of the loop length, gap is
        /// subtracted times dir, lane is a sideways offset, rise a vertical one, and a path other
        /// than "rail" means the road loop.
        /// </summary>
        [Serializable] private sealed class VehicleMeta { public string name, path; public float s, speed, lane, rise, gap; public int dir; }
        /// <summary>
        /// Only used when jib is above zero; otherwise the field defaults stay.
        /// </summary>
        [Serializable] private sealed class CraneMeta { public float jib, drop; }
        [Serializable] private sealed class Meta { public VehicleMeta[] vehicles; public CraneMeta crane; }

        // A closed Catmull-Rom loop over the exported empties, sampled and parametrised by distance
        // so the vehicles move at their authored speeds.
        private sealed class Loop
        {
            /// <summary>
            /// P holds the curve samples. S holds cumulative arc length with one extra entry, so
            /// S[samples] includes the closing segment back to P[0].
            /// </summary>
            public readonly Vector3[] P;
            public readonly float[] S;
            public readonly float Length;
            public Loop(List<Vector3> pts, int samples)
            {
                int n = pts.Count;
                P = new Vector3[samples];
                S = new float[samples + 1];
                for (int i = 0; i < samples; i++)
                {
                    // Maps sample i into control-point parameter space. With 4 points and 96
                    // samples, i=30 gives u=1.25, so k=1 and t=0.25, between pts[1] and pts[2].
                    float u = i / (float)samples * n;
                    int k = Mathf.FloorToInt(u);
                    float t = u - k;
                    // Adding n before the modulo keeps k-1 non-negative, so sample 0 uses pts[n-1]
                    // as its leading neighbour.
                    Vector3 p0 = pts[(k - 1 + n) % n], p1 = pts[k % n], p2 = pts[(k + 1) % n], p3 = pts[(k + 2) % n];
                    // Uniform Catmull-Rom: the curve passes through p1 at t=0 and p2 at t=1, using
                    // p0 and p3 only for the tangents.
                    P[i] = 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t + (-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);
                }
                S[0] = 0f;
                for (int i = 1; i <= samples; i++) S[i] = S[i - 1] + Vector3.Distance(P[i - 1], P[i % samples]);
                Length = S[samples];
            }
            public void At(float s, out Vector3 pos, out Vector3 tangent)
            {
                // Mathf.Repeat wraps negative distances too: with Length 100, s=-10 becomes 90,
                // which lets reversed runners go round the loop.
                s = Mathf.Repeat(s, Length);
                int lo = 0, hi = P.Length;
                // Binary search for the last sample with S[lo] <= s. hi starts at the sample
                // count, so lo+1 stays a valid index into S.
                while (hi - lo > 1) { int m = (lo + hi) / 2; if (S[m] <= s) lo = m; else hi = m; }
                // The 1e-5 floor stops a division by zero when two samples coincide.
                float seg = Mathf.Max(S[lo + 1] - S[lo], 1e-5f), f = (s - S[lo]) / seg;
                pos = Vector3.Lerp(P[lo], P[(lo + 1) % P.Length], f);
                // The tangent is the chord direction, so it stays constant along each sample
                // segment.
                tangent = (P[(lo + 1) % P.Length] - P[lo]).normalized;
            }
        }
        /// <summary>
        /// Nose is a fixed yaw applied after LookRotation to match the model's facing axis.
        /// </summary>
        private sealed class Runner { public Transform T; public Loop L; public float S0, Speed, Lane, Rise; public int Dir; public Quaternion Nose; }
        private readonly List<Runner> _runners = new List<Runner>();

        /// <summary>
        /// Defaults that the metadata's crane entry replaces when its jib is positive.
        /// </summary>
        private float _craneJib = 4.6f, _craneDrop = 2.2f;
        private Transform _ship, _craneTop, _trolley, _cable, _hook;
        private Vector3 _shipPos, _trolleyPos;
        private Quaternion _shipRot, _craneRest;
        /// <summary>
        /// Cable Y scale captured after re-parenting; the animated drop multiplies it.
        /// </summary>
        private float _cableBase = 1f;

        private Material _matParts, _matLetters, _matBackdrop;
        private Camera _cam;
        private Transform _root, _backdrop;
        private float _azimuth, _roll;
        private Vector3[] _silhouette;
        private Bounds _bounds;
        private bool _frozen;

        // Viewport rect (y from the top) of the logo's projected outline.
        public Rect OutlineBox { get; private set; }

        // Zoom between the loading scale (0.9) and ready (1.0).
        private float _zoom = 0.9f, _zoomTarget = 0.9f;
        /// <summary>
        /// Aspect seen by the last Place call. Update re-places whenever the camera aspect differs
        /// from it by more than 0.001.
        /// </summary>
        private float _aspect = -1f;
        private float _elevation = DefaultElevation;
        private const float LoadingScale = 0.9f;

        // Pointer feedback: hover enlarges the logo, press shrinks it.
        private const float HoverLift = 0.05f;
        /// <summary>
        /// Also reused in Update as the ship's vertical bob amplitude.
        /// </summary>
        private const float PressDip = 0.03f;
        /// <summary>
        /// Eased 0..1 weights; they only rise toward 1 while IsReadyForPointer holds.
        /// </summary>
        private float _hover, _press;
        private bool _wantHover, _wantPress;

        /// <summary>
        /// Loads the resource on every access.
        /// </summary>
        public static bool Available =>
            Resources.Load<GameObject>(FbxResource) != null;

        // Create the logo under the given camera. Returns null if the prefab isn't present.
        public static HomeLogo3D Create(Camera cam)
        {
            // Resources.Load returns null when the prefab is absent, so callers get null and no
            // GameObject is created.
            var prefab = Resources.Load<GameObject>(FbxResource);
            if (prefab == null) return null;
            var go = new GameObject("Home logo 3D");
            var logo = go.AddComponent<HomeLogo3D>();
            logo.Build(cam, prefab);
            return logo;
        }

        /// <summary>
        /// Must run once before Update does anything, because Update returns early until _cam is
        /// set here.
        /// </summary>
        private void Build(Camera cam, GameObject prefab)
        {
            _cam = cam;
            // Parented to the camera so it follows it.
            transform.SetParent(cam.transform, false);

            // Parts and letters draw after Unity's default transparent queue of 3000. The backdrop
            // keeps its shader's own queue.
            const int queue = 3200;
            var shader = Shader.Find("CitySim/Logo");
            _matParts = new Material(shader);
            _matLetters = new Material(shader);
            // Both materials use the same shader; only this copy gets the _Letters flag and the
            // face and edge colours.
            _matLetters.SetFloat("_Letters", 1f);
            _matLetters.SetColor("_FaceLo", new Color32(36, 122, 204, 255));
            _matLetters.SetColor("_FaceHi", new Color32(69, 174, 238, 255));
            _matLetters.SetColor("_FaceGlint", new Color32(168, 226, 255, 255));
            _matLetters.SetColor("_Edge", new Color32(255, 154, 64, 255));
            _matParts.SetColor("_Tarmac", TarmacGrey);

            // The colour backdrop: an unlit vertical gradient sheet behind the logo.
            var backdropShader = Shader.Find("CitySim/LogoBackdrop") ?? shader;
            _matBackdrop = new Material(backdropShader);
            _matBackdrop.SetFloat("_Unlit", 1f);
            // The debug switch wins over any later SetBackdropAlpha call too.
            _matBackdrop.SetFloat("_Alpha", DebugNoBackdrop ? 0f : 1f);
            _matParts.renderQueue = queue;
            _matLetters.renderQueue = queue;

            // A vertical quad strip with two vertices per stop. The 14 stops give 28 vertices and
            // 13 quads (78 indices), and colours are interpolated between rows.
            var sheet = new Mesh();
            var sheetVerts = new Vector3[BackdropStops.Length * 2];
            var cols = new Color32[sheetVerts.Length];
            var tris = new int[(BackdropStops.Length - 1) * 6];
            for (int k = 0; k < BackdropStops.Length; k++)
            {
                // The division by 1.05 cancels the 1.05 margin in Place's Y scale: 0.952 ×
                // far·tan·1.05 equals far·tan, so the gradient spans exactly the view height.
                float y = (2f * BackdropStops[k].x - 1f) / 1.05f;
                sheetVerts[k * 2] = new Vector3(-1f, y, 0f);
                sheetVerts[k * 2 + 1] = new Vector3(1f, y, 0f);
                cols[k * 2] = cols[k * 2 + 1] = BackdropStops[k].c;
                if (k > 0)
                {
                    int t = (k - 1) * 6;
                    int v = (k - 1) * 2;
                    tris[t + 0] = v; tris[t + 1] = v + 2; tris[t + 2] = v + 1;
                    tris[t + 3] = v + 1; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
                }
            }
            var normals = new Vector3[sheetVerts.Length];
            // Normals point along local -Z, toward the camera, since Place puts the sheet at +Z in
            // camera space with no rotation.
            for (int i = 0; i < normals.Length; i++) normals[i] = -Vector3.forward;
            sheet.vertices = sheetVerts; sheet.colors32 = cols; sheet.triangles = tris; sheet.normals = normals;
            var backdrop = new GameObject("Backdrop");
            // Starts under the logo, but Place re-parents it to the camera, which is why OnDestroy
            // destroys it separately.
            backdrop.transform.SetParent(transform, false);
            var bf = backdrop.AddComponent<MeshFilter>();
            var br = backdrop.AddComponent<MeshRenderer>();
            br.sharedMaterial = _matBackdrop;
            br.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            br.receiveShadows = false;
            bf.sharedMesh = sheet;
            _backdrop = backdrop.transform;

            var inst = Instantiate(prefab);
            inst.name = "Logo";
            _root = inst.transform;
            _root.SetParent(transform, false);
            _root.localScale = Vector3.one * WorldScale;

            // Layers named with a menu_ prefix are hidden. Only the layer named "letters" takes the
            // letters material; the rest share the parts material.
            int tris0 = 0, renderers = 0;
            var bounds = default(Bounds);
            var verts = new List<Vector3>();
            // The true argument includes inactive renderers, so hidden parts are still given
            // materials and counted.
            foreach (var mr in inst.GetComponentsInChildren<MeshRenderer>(true))
            {
                var nm = mr.gameObject.name;
                // Hidden menu_ objects are left out of the triangle count, the renderer count and
                // the fit.
                if (nm.StartsWith("menu_"))
                {
                    mr.gameObject.SetActive(false);
                    continue;
                }
                mr.sharedMaterial = nm == "letters" ? _matLetters : _matParts;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    // Counts only submesh 0's indices, divided by three.
                    tris0 += (int)mf.sharedMesh.GetIndexCount(0) / 3;
                    var mesh = mf.sharedMesh;
                    // TransformPoint includes the root's WorldScale and InverseTransformPoint
                    // removes it, so the points end up in unscaled root space, matching _bounds.
                    if (mesh.isReadable && !DebugForceBoundsFit)
                        // Every vertex, in the root's local space.
                        foreach (var v in mesh.vertices) verts.Add(_root.InverseTransformPoint(mr.transform.TransformPoint(v)));
                    else
                    {
                        // Unreadable mesh: use its bounds' eight corners instead.
                        var smin = mesh.bounds.min; var smax = mesh.bounds.max;
                        for (int c = 0; c < 8; c++)
                        {
                            // The three low bits of c pick min or max per axis: c=5 (binary 101)
                            // gives (max.x, min.y, max.z).
                            var corner = new Vector3((c & 1) == 0 ? smin.x : smax.x,
                                                     (c & 2) == 0 ? smin.y : smax.y,
                                                     (c & 4) == 0 ? smin.z : smax.z);
                            verts.Add(_root.InverseTransformPoint(mr.transform.TransformPoint(corner)));
                        }
                    }
                }
                renderers++;
            }
            // With no points, bounds stays default with zero size, and Place falls back to its
            // 30×20 reference size.
            if (verts.Count > 0)
            {
                bounds = new Bounds(verts[0], Vector3.zero);
                foreach (var v in verts) bounds.Encapsulate(v);
            }
            LastTriangles = tris0;
            LastRenderers = renderers;
            _bounds = bounds;
            _silhouette = verts.ToArray();

            // Vehicles ride Catmull-Rom loops read from the road and rail path empties.
            var meta = JsonUtility.FromJson<Meta>(Resources.Load<TextAsset>(MetaResource).text);
            // The loops must be read before the path empties are destroyed below; Loop copies
            // their positions.
            var road = ReadLoop(inst.transform, "path_road"); var rail = ReadLoop(inst.transform, "path_rail");
            var nose = Quaternion.Euler(0f, -90f, 0f);
            foreach (var v in meta.vehicles)
            {
                // Find with a plain name only searches direct children, so vehicles must sit
                // directly under the model root.
                var t = inst.transform.Find(v.name); if (t == null) continue;
                var loop = v.path == "rail" ? rail : road;
                // S0 is the starting distance. For s=0.25 on an 80-long loop with gap 2 and dir
                // -1, that is 20 + 2 = 22.
                _runners.Add(new Runner { T = t, L = loop, S0 = v.s * loop.Length - v.gap * v.dir, Speed = v.speed, Lane = v.lane, Rise = v.rise, Dir = v.dir, Nose = nose });
            }
            foreach (var n in new[] { "path_road", "path_rail" })
            { var t = inst.transform.Find(n); if (t != null) Destroy(t.gameObject); }

            _ship = inst.transform.Find("ship");
            if (_ship != null) { _shipPos = _ship.localPosition; _shipRot = _ship.localRotation; }
            _craneTop = inst.transform.Find("crane_top");
            _trolley = inst.transform.Find("crane_trolley");
            _cable = inst.transform.Find("crane_cable");
            _hook = inst.transform.Find("crane_hook");
            if (meta.crane != null && meta.crane.jib > 0f) { _craneJib = meta.crane.jib; _craneDrop = meta.crane.drop; }
            if (_craneTop != null)
            {
                _craneRest = _craneTop.localRotation;
                // Re-parenting with true keeps the world pose, so the trolley follows the slew and
                // _trolleyPos is stored in crane-top space. The cable and hook then hang from the
                // trolley and follow its travel.
                if (_trolley != null) { _trolley.SetParent(_craneTop, true); _trolleyPos = _trolley.localPosition; }
                if (_cable != null && _trolley != null) { _cable.SetParent(_trolley, true); _cableBase = _cable.localScale.y; }
                if (_hook != null && _trolley != null) _hook.SetParent(_trolley, true);
            }

            // Place runs at unit scale, and only then does ApplyScale shrink the logo to the
            // loading zoom of 0.9.
            Place();
            ApplyScale();
            var lm = inst.transform.Find("letters"); var lf = lm != null ? lm.GetComponent<MeshFilter>() : null;
            var sm = inst.transform.Find("scenery"); var sf = sm != null ? sm.GetComponent<MeshFilter>() : null;
            // Diagnostic logs of the fitted bounds, the letters and scenery boxes, the counts and
            // the loop lengths.
            Debug.Log("LOGOGEO: bounds centre " + _bounds.center.ToString("0.00") + " size " + _bounds.size.ToString("0.00")
                + (lf != null ? "; letters " + (lm.localPosition + lf.sharedMesh.bounds.center).ToString("0.00") + " size " + lf.sharedMesh.bounds.size.ToString("0.00") : "")
                + (sf != null ? "; scenery " + (sm.localPosition + sf.sharedMesh.bounds.center).ToString("0.00") + " size " + sf.sharedMesh.bounds.size.ToString("0.00") : ""));
            Debug.Log("Home logo 3D: " + renderers + " renderers, " + tris0 + " triangles, road loop "
                + road.Length.ToString("0.0", CultureInfo.InvariantCulture) + " long, rail "
                + rail.Length.ToString("0.0", CultureInfo.InvariantCulture) + ", runners " + _runners.Count
                + (DebugForceBoundsFit ? ", fit from mesh boxes (forced)" : ""));
        }

        // A loop needs 4+ control points, so a missing or degenerate path falls back to a circle.
        private static Loop ReadLoop(Transform root, string name)
        {
            // Returns a loop either way, so Build can always read Length.
            var t = root.Find(name);
            var pts = new List<Vector3>();
            // Control points are the path's children in name order.
            if (t != null)
            {
                var kids = new List<Transform>();
                foreach (Transform ch in t) kids.Add(ch);
                // Ordinal order: "p10" sorts before "p2", so control points need zero-padded names
                // to stay in sequence.
                kids.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                foreach (var ch in kids) pts.Add(t.localPosition + ch.localPosition);
            }
            // The four points at radius 5 in the XZ plane give a near-circle once Catmull-Rom
            // smooths them.
            if (pts.Count < 4) { pts.Clear(); pts.Add(new Vector3(-5, 0, 0)); pts.Add(new Vector3(0, 0, 5)); pts.Add(new Vector3(5, 0, 0)); pts.Add(new Vector3(0, 0, -5)); }
            // 24 samples per control point, so the fallback loop has 96 samples.
            return new Loop(pts, pts.Count * 24);
        }

        // Puts the logo at the distance where its bounds fill the allowed viewport fraction, then
        // refines distance and centring from the projected silhouette, and places the backdrop.
        private void Place()
        {
            // A frozen logo keeps its world pose, and OutlineBox and the backdrop stay as last
            // placed.
            if (_frozen) return;
            var ws = transform.localScale;
            // Zoom, hover and press scale are removed during the fit and restored at the end, so
            // OutlineBox describes the unit-scale logo and HitTest applies _zoom itself.
            transform.localScale = Vector3.one;
            // The 0.2 floor keeps the width term finite for very narrow aspects.
            float aspect = Mathf.Max(_cam.aspect, 0.2f), tan = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _aspect = _cam.aspect;
            float w = Mathf.Max(_bounds.size.x, 1f), h = Mathf.Max(_bounds.size.y, 1f);
            // Zero-size bounds: fall back to a reference logo size.
            if (_bounds.size.x < 0.001f && _bounds.size.y < 0.001f) { w = 30f; h = 20f; }
            // At distance z the view is 2·z·tan·aspect wide and 2·z·tan tall. For a 30×20 box with
            // a 60° FOV and 16:9 aspect, the terms are 20.9 and 24.7, and the larger times 1.46
            // gives d ≈ 36.1.
            float d = Mathf.Max(w / LogoMaxW / (2f * tan * aspect), h / LogoMaxH / (2f * tan)) * WorldScale;
            transform.localRotation = Quaternion.Euler(_elevation, _azimuth, _roll);
            // Moves the bounds centre onto the pivot, so elevation, azimuth and roll rotate the
            // logo about its middle.
            _root.localPosition = -_bounds.center * WorldScale;
            transform.localPosition = new Vector3(0f, 0f, d);
            bool ok = false;
            // Up to four passes, each correcting distance and centring from the actual projection
            // of the points.
            for (int iter = 0; iter < 4 && _silhouette != null && _silhouette.Length > 0; iter++)
            {
                // Start inverted so that no visible vertex leaves max < min.
                float minx = 2f, maxx = -1f, miny = 2f, maxy = -1f;
                for (int j = 0; j < _silhouette.Length; j++)
                {
                    var v = _cam.WorldToViewportPoint(_root.TransformPoint(_silhouette[j]));
                    // Points behind the camera are left out of the box.
                    if (v.z <= 0f) continue;
                    minx = Mathf.Min(minx, v.x); maxx = Mathf.Max(maxx, v.x); miny = Mathf.Min(miny, v.y); maxy = Mathf.Max(maxy, v.y);
                }
                // Stops when no point is in front of the camera; if this happens on the first
                // pass, ok stays false.
                if (maxx < minx || maxy < miny) break;
                ok = true;
                // Projected size scales with 1/z, so multiplying z by fit brings the limiting span
                // to its fraction. A width span of 0.84 gives fit 1.2, and z grows by 20%.
                float fit = Mathf.Max((maxx - minx) / LogoMaxW, (maxy - miny) / LogoMaxH), zq = transform.localPosition.z * fit;
                float sx = (minx + maxx) * 0.5f - 0.5f, sy = (miny + maxy) * 0.5f - 0.5f;
                // Shifts by the centre's viewport offset times the visible width or height at the
                // new depth, which pulls the box toward 0.5.
                transform.localPosition = new Vector3(transform.localPosition.x - sx * 2f * zq * tan * aspect, transform.localPosition.y - sy * 2f * zq * tan, zq);
            }
            if (ok)
            {
                float minx = 2f, maxx = -1f, miny = 2f, maxy = -1f;
                for (int j = 0; j < _silhouette.Length; j++)
                {
                    var v = _cam.WorldToViewportPoint(_root.TransformPoint(_silhouette[j]));
                    if (v.z <= 0f) continue;
                    minx = Mathf.Min(minx, v.x); maxx = Mathf.Max(maxx, v.x); miny = Mathf.Min(miny, v.y); maxy = Mathf.Max(maxy, v.y);
                }
                // Viewport Y counts from the bottom, so it is flipped to give OutlineBox a
                // top-down Y.
                if (maxx >= minx && maxy >= miny)
                    OutlineBox = Rect.MinMaxRect(minx, 1f - maxy, maxx, 1f - miny);
            }
            else OutlineBox = Rect.MinMaxRect(0.15f, 0.15f, 0.85f, 0.85f);
            // The backdrop sits just behind the farthest corner of the logo's bounds, clamped to
            // well inside the camera's reach.
            float far = 0f;
            var c0 = _bounds.center; var e0 = _bounds.extents;
            for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2) for (int sz = -1; sz <= 1; sz += 2)
                    far = Mathf.Max(far, _cam.transform.InverseTransformPoint(
                        _root.TransformPoint(c0 + Vector3.Scale(e0, new Vector3(sx, sy, sz)))).z);
            // Example: a farthest corner at 50 gives 53. With a far clip of 100 the upper limit is
            // 50, and anything under 10 is raised to 10.
            far = Mathf.Clamp(far + BackdropMargin, 10f, Mathf.Min(_cam.farClipPlane * 0.5f, 400f));
            if (DebugBackdropFar > 0f) far = DebugBackdropFar;
            // Under the camera, the backdrop stays square to the view whatever rotation the logo
            // has.
            _backdrop.SetParent(_cam.transform, false);
            _backdrop.localPosition = new Vector3(0f, 0f, far);
            _backdrop.localRotation = Quaternion.identity;
            // Scaled to cover the view at that distance, with 5% to spare.
            _backdrop.localScale = new Vector3(far * tan * aspect * 1.05f, far * tan * 1.05f, 1f);
            transform.localScale = ws;
        }

        public void SetReady(bool ready, bool instant = false)
        {
            // Without instant, UpdatePointer eases _zoom toward the target over time.
            _zoomTarget = ready ? 1f : LoadingScale;
            if (instant) { _zoom = _zoomTarget; ApplyScale(); }
        }

        /// <summary>
        /// The 0.995 threshold lets the pointer react slightly before the snap inside
        /// UpdatePointer.
        /// </summary>
        public bool IsReady => _zoomTarget >= 1f && _zoom >= 0.995f;
        public float Zoom => _zoom;

        public void SetPointer(bool hover, bool pressed = false)
        {
            _wantHover = hover;
            _wantPress = pressed;
        }

        // viewportUp: viewport point with y from the bottom.
        public bool HitTest(Vector2 viewportUp)
        {
            if (_frozen) return false;
            var box = OutlineBox;
            float cx = (box.xMin + box.xMax) * 0.5f, cy = (box.yMin + box.yMax) * 0.5f;
            // Half-sizes follow the current zoom but not the hover or press scale, with a 0.01
            // margin. A 0.4-wide box at zoom 0.9 accepts x within 0.19 of its centre.
            float halfW = box.width * 0.5f * _zoom + 0.01f, halfH = box.height * 0.5f * _zoom + 0.01f;
            // Turns the bottom-up input into OutlineBox's top-down Y.
            float y = 1f - viewportUp.y;
            return Mathf.Abs(viewportUp.x - cx) <= halfW && Mathf.Abs(y - cy) <= halfH;
        }

        private void ApplyScale()
        {
            // At full zoom, full hover gives 1.05; adding full press gives 1.02.
            transform.localScale = Vector3.one * (_zoom * (1f + HoverLift * _hover - PressDip * _press));
        }

        private void UpdatePointer(float dt)
        {
            // Exponential easing that does not depend on frame rate: at 60 fps this is about 0.21
            // per frame, while zoom (rate 3.2) moves about 0.052 per frame.
            float ease = 1f - Mathf.Exp(-14f * dt);
            _zoom += (_zoomTarget - _zoom) * (1f - Mathf.Exp(-3.2f * dt));
            // Snaps once within 0.0015, so IsReady and an exact scale of 1.0 are reached in finite
            // time.
            if (Mathf.Abs(_zoomTarget - _zoom) < 0.0015f) _zoom = _zoomTarget;
            _hover = Mathf.Lerp(_hover, _wantHover && IsReadyForPointer ? 1f : 0f, ease);
            // Press eases 1.3 times faster; Mathf.Lerp clamps t, so long frames cannot overshoot.
            _press = Mathf.Lerp(_press, _wantPress && IsReadyForPointer ? 1f : 0f, ease * 1.3f);
            // The shader lift goes up with hover and down with press, and the letters get 1.2
            // times as much.
            float lift = 0.18f * _hover - 0.1f * _press;
            if (_matParts != null) _matParts.SetFloat("_Lift", lift);
            if (_matLetters != null) _matLetters.SetFloat("_Lift", lift * 1.2f);
            ApplyScale();
            // Direction back toward the camera, tilted about 1° up.
            if (_cam != null)
            {
                // w is set to zero so the vector is a direction, not a point.
                Vector4 up = _cam.transform.TransformDirection(new Vector3(0f, 0.017f, -1f)); up.w = 0f;
                if (_matParts != null) _matParts.SetVector(UpDirId, up);
                if (_matLetters != null) _matLetters.SetVector(UpDirId, up);
            }
        }

        /// <summary>
        /// Hover and press only build up once fully ready and while not frozen.
        /// </summary>
        private bool IsReadyForPointer => !_frozen && IsReady;

        // Detach from the camera, keeping the world pose.
        public void Freeze()
        {
            if (_frozen) return;
            // Keeps the world pose. From then on Place and HitTest do nothing, while Update still
            // animates the vehicles, ship and crane.
            transform.SetParent(null, true);
            _frozen = true;
        }
        public bool Frozen => _frozen;

        public Bounds SceneBounds => _bounds;

        public Vector3 RootToWorld(Vector3 p) => _root.TransformPoint(p);
        public Vector3 WorldToRoot(Vector3 p) => _root.InverseTransformPoint(p);

        // Per Z column: the highest silhouette vertex whose X falls in [x0, x1], in root-local Y.
        // -99 marks empty columns.
        public float[] HeightProfile(float x0, float x1, float z0, float z1, float step)
        {
            // One column per step of Z, rounded up: z0=0, z1=10 and step 3 give 4 columns, and a
            // vertex at z=9.5 lands in column 3.
            int n = Mathf.CeilToInt((z1 - z0) / step);
            var cols = new float[n];
            for (int i = 0; i < n; i++) cols[i] = -99f;
            if (_silhouette == null) return cols;
            foreach (var v in _silhouette)
            {
                // Coordinates are unscaled root space, like the silhouette; both X limits are
                // inclusive.
                if (v.x < x0 || v.x > x1) continue;
                int z = Mathf.FloorToInt((v.z - z0) / step);
                if (z < 0 || z >= n) continue;
                if (v.y > cols[z]) cols[z] = v.y;
            }
            return cols;
        }

        // World Y of the logo mesh's bottom.
        public float BaseWorldY => _root.TransformPoint(new Vector3(0f, _bounds.min.y, 0f)).y;

        public void SetBackdropAlpha(float a)
        {
            // Clamped to 0..1, and the debug switch still forces zero.
            if (_matBackdrop != null) _matBackdrop.SetFloat(AlphaId, DebugNoBackdrop ? 0f : Mathf.Clamp01(a));
        }
        /// <summary>
        /// SetLogoShown differs from this by leaving the backdrop visible.
        /// </summary>
        public void SetVisible(bool on) { if (_root) _root.gameObject.SetActive(on); if (_backdrop) _backdrop.gameObject.SetActive(on); }
        public void SetLogoShown(bool on) { if (_root) _root.gameObject.SetActive(on); }

        // Re-places immediately.
        public void SetView(float azimuth, float elevation, float roll)
        {
            _azimuth = azimuth; _elevation = elevation; _roll = roll;
            // While frozen the angles are stored but Place returns early, so they take effect only
            // for ViewText.
            if (_cam != null) Place();
        }
        public string ViewText => _azimuth.ToString("0.0", CultureInfo.InvariantCulture)
                          + ", " + _elevation.ToString("0.0", CultureInfo.InvariantCulture)
                          + ", " + _roll.ToString("0.0", CultureInfo.InvariantCulture);

        void Update()
        {
            if (_cam == null) return;
            // Re-fits after any viewport shape change. Place records the new aspect, so this fires
            // once per change.
            if (Mathf.Abs(_cam.aspect - _aspect) > 0.001f) Place();
            UpdatePointer(Time.unscaledDeltaTime);
            // Unscaled time keeps the animation running when timeScale is zero.
            float t = Time.unscaledTime;
            // Travel: absolute positions each frame, no accumulation.
            foreach (var r in _runners)
            {
                // Position is computed from absolute time, so there is no drift; a Dir of -1 runs
                // backwards from S0.
                r.L.At(r.S0 + r.Dir * r.Speed * t, out var p, out var tan);
                var travel = tan * r.Dir;
                // Up × travel points to the right of the direction of travel, so a positive Lane
                // moves the vehicle right.
                var side = Vector3.Cross(Vector3.up, travel).normalized;
                r.T.localPosition = p + side * r.Lane + Vector3.up * r.Rise;
                // The -90° yaw makes the model's +X axis face the direction of travel.
                r.T.localRotation = Quaternion.LookRotation(travel, Vector3.up) * r.Nose;
            }
            if (_ship != null)
            {
                // A 16-second sway of 0.35 along the ship's local right, plus a 3.6-second bob.
                // Pitch (1.2°, 4.4 s) and roll (1.6°, 3.6 s) are added in the rotation below.
                float heave = Mathf.Sin(t * Mathf.PI * 2f / 16f) * 0.35f;
                _ship.localPosition = _shipPos + _shipRot * Vector3.right * heave + Vector3.up * (Mathf.Sin(t * Mathf.PI * 2f / 3.6f) * PressDip);
                _ship.localRotation = _shipRot * Quaternion.Euler(Mathf.Sin(t * Mathf.PI * 2f / 4.4f) * 1.2f, 0f, Mathf.Sin(t * Mathf.PI * 2f / 3.6f) * 1.6f);
            }
            if (_craneTop != null)
            {
                // Crane: slew ±28°, trolley travel 0.22 of the jib length, cable scaled with the drop.
                _craneTop.localRotation = _craneRest * Quaternion.Euler(0f, Mathf.Sin(t * Mathf.PI * 2f / 26f) * 28f, 0f);
                // Trolley travel along crane-top X is ±0.22 × jib over 11 seconds; with the
                // default jib of 4.6 that is about ±1.01.
                if (_trolley != null) _trolley.localPosition = _trolleyPos + Vector3.right * (Mathf.Sin(t * Mathf.PI * 2f / 11f) * _craneJib * 0.22f);
                // 0.55 ± 0.45 keeps the drop between 0.1 and 1.0 of _craneDrop over 9 seconds, so
                // 0.22 to 2.2 with the defaults.
                float drop = _craneDrop * (0.55f + 0.45f * Mathf.Sin(t * Mathf.PI * 2f / 9f + 1f));
                if (_cable != null) { var cs = _cable.localScale; cs.y = _cableBase * drop; _cable.localScale = cs; }
                // The hook hangs at -drop in trolley space while the cable's Y scale stretches by
                // the same factor.
                if (_hook != null) _hook.localPosition = new Vector3(_hook.localPosition.x, -drop, _hook.localPosition.z);
            }
        }
        void OnDestroy()
        {
            // These materials were created with new Material in Build, so this component destroys
            // them.
            if (_matParts != null) Destroy(_matParts);
            if (_matLetters != null) Destroy(_matLetters);
            if (_matBackdrop != null) Destroy(_matBackdrop);
            if (_backdrop != null) Destroy(_backdrop.gameObject);
        }
    }
}
