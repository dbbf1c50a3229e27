// Tower proof scene: a grid of towers with a scale fixture beside it, a ground
// plane, camera views, and night, power and abandonment controls. Each tower
// carries its own window-group mask, power and abandonment state; the window
// groups are driven through BuildingLighting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CitySim.Buildings
{
    public sealed class TowerProofScene : MonoBehaviour
    {
        public BuildingPackage Package;
        // Several designs to mix across the settlement. Empty -> the single
        // Package. Each tower gets one, deterministically by its design index.
        public BuildingPackage[] Mixed;
        public OrbitCamera Orbit;
        public Light Sun;
        public int Grid = 10;
        public readonly List<BuildingInstance> Towers = new List<BuildingInstance>();
        // The package each tower was spawned from, in the order of Towers.
        public readonly List<BuildingPackage> TowerPackages = new List<BuildingPackage>();
        private readonly float[] _groups = new float[16];
        private readonly float[] _groupTargets = new float[16];
        private readonly Dictionary<BuildingInstance, AbandonToggle> _toggles = new Dictionary<BuildingInstance, AbandonToggle>();
        private BuildingInstance _hover;
        private string _status = "";

        private BuildingPackage PackageFor(int k)
        {
            if (Mixed == null || Mixed.Length == 0) return Package;
            // k must not be negative. For example, k = 5 with three designs picks Mixed[2].
            return Mixed[k % Mixed.Length];
        }
        /// <summary>
        /// The seed is fixed, so every run spawns the same tower states in the same order. Tick
        /// draws from this generator too, so adding draws before the build changes the layout.
        /// </summary>
        private System.Random _rng = new System.Random(7);
        private Camera _cam;
        private Material _foundationMat;
        // Remember the daytime sun so night can dim it without losing its values.
        private Color _sunDay, _ambientDay, _fogDay;
        private float _sunIntensity;

        public void BuildFlat(Camera cam, OrbitCamera orbit, Light sun)
        {
            _cam = cam; Orbit = orbit; Sun = sun;
            RememberDay();
            int tile = Package.FootprintTiles;
            // With a two-tile footprint, pitch is 3. Grid 10 then gives a span of 30, and the
            // plane scale of 7 makes it 70 units wide, 20 beyond the grid on each side.
            float pitch = tile + 1f;                 // one-tile path between towers
            float half = tile * 0.5f;
            float span = Grid * pitch;
            // Ground plane under the grid.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground"; ground.transform.SetParent(transform, false);
            ground.transform.position = new Vector3(span / 2f, 0f, span / 2f);
            // Unity planes are 10 units; scale to the span with a margin.
            ground.transform.localScale = new Vector3(span / 10f + 4f, 1f, span / 10f + 4f);
            var gm = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = new Color(0.36f, 0.4f, 0.34f) };
            gm.SetFloat("_Smoothness", 0.1f);
            ground.GetComponent<MeshRenderer>().sharedMaterial = gm;

            for (int j = 0; j < Grid; j++)
            {
                for (int i = 0; i < Grid; i++)
                {
                    // Adding half a footprint puts each tower's centre in the middle of its lot,
                    // clear of the path.
                    var p = new Vector3(i * pitch + half, 0f, j * pitch + half);
                    // The yaw (i + j) % 4 is a heading from 0 to 3. The design index i + 2j is
                    // never negative.
                    AddTower(p, (i + j) % 4, "Tower " + i + "," + j, i + 2 * j); // mixed designs, varied yaw
                }
            }
            Fixture(new Vector3(-6f, 0f, 1.5f));
            orbit.Bounds = new Vector2(span + 20f, span + 20f);
            orbit.MinDistance = 2f; orbit.MaxDistance = 600f;
            View(2);
            _status = Towers.Count + " towers, grid " + Grid + ". 1-6 views, N night, click selects, P power, B abandon, L log LODs";
        }

        private void RememberDay()
        {
            _sunDay = Sun.color; _sunIntensity = Sun.intensity;
            _ambientDay = RenderSettings.ambientSkyColor;
            _fogDay = RenderSettings.fogColor;
            for (int i = 0; i < 16; i++) { _groups[i] = BuildingLighting.PreviewGroups[i]; _groupTargets[i] = _groups[i]; }
        }

        // A settlement site: nine towers on lattice tile centres around the given
        // centre, each floor at the footprint's mean ground height plus a 0.3 m
        // lift, on a stone foundation. The fit figures of every lot go to the log.
        public void BuildOnIsland(Camera cam, OrbitCamera orbit, Light sun, RegionHeightField field,
                                  Vector3 centre)
        {
            _cam = cam; Orbit = orbit; Sun = sun;
            RememberDay();
            CultureInfo inv = CultureInfo.InvariantCulture;
            int tile = Package.FootprintTiles;
            float pitch = tile + 1f;
            // A one-tile footprint sits half a unit off the rounded centre. Larger footprints sit
            // on the rounded point itself.
            float off = tile == 1 ? 0.5f : 0f;
            // The entrance sample distance comes from the attachment's local z offset when one
            // exists. Otherwise it is 1.25 tiles.
            float ent = tile == 1 && Package.Attachment != null
                ? Mathf.Abs(Package.Attachment.localPosition.z) : 1.25f;
            var sb = new StringBuilder(string.Format(CultureInfo.InvariantCulture,
                "Island placement ({0}; 13 x 13 samples over each {1} x {1} footprint; " +
                "entrance sampled {2:0.000} tiles in front of the centre; floor datum = mean " +
                "ground height + 0.3 m lift; foundation 1.0 m; metres):",
                Package.MeshName, tile, ent));
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    float cx = Mathf.Round(centre.x) + off + i * pitch,
                          cz = Mathf.Round(centre.z) + off + j * pitch;
                    // i + j + 2 runs from 0 to 4, so the corner (1, 1) wraps to heading 0.
                    int k = (i + j + 2) % 4;
                    // The entrance direction at heading k.
                    Vector3 eo = Quaternion.Euler(0f, 180f + 90f * k, 0f)
                               * Vector3.back;
                    var fit = FootprintFit.Measure(field, cx, cz, tile,
                        new Vector2(eo.x, eo.z), 13, ent);
                    BuildingInstance t = AddTower(new Vector3(cx, fit.Mean, cz), k,
                        "Island tower " + i + "," + j, i + j + 2);
                    var found = new GameObject("Foundation " + i + "," + j);
                    found.transform.SetParent(transform, false);
                    // The foundation reaches up to the floor, 0.3 m (in tiles) above
                    // the lot's mean ground height.
                    found.AddComponent<MeshFilter>().sharedMesh =
                        FoundationMesh.Build(field, cx, cz, tile, fit.Mean + 0.01875f);
                    found.AddComponent<MeshRenderer>().sharedMaterial =
                        _foundationMat ?? (_foundationMat = FoundationMesh.StoneMaterial());
                    // The entrance figure converts tiles to metres and adds the lift. For example,
                    // mean 0.10 and entrance 0.09 give 0.01 × 16 + 0.3 = 0.46 m.
                    sb.Append(string.Format(inv,
                        "\n  {0}: mean {1:0.00000} centre {2:0.00000} min {3:0.00000} max " +
                        "{4:0.00000} edge-min {5:0.00000} entrance {6:0.00000} (tiles); " +
                        "range {7:0.00} m; downhill need {8:0.00} m; uphill cut {9:0.00} m; " +
                        "skirt margin {10:+0.00;-0.00} m; entrance below floor {11:0.00} m; " +
                        "centre datum would need {12:0.00} m",
                        t.name, fit.Mean, fit.Centre, fit.Min, fit.Max, fit.Edge, fit.Entrance,
                        fit.RangeM, FootprintFit.DownhillM(fit, fit.Mean),
                        FootprintFit.UphillM(fit, fit.Mean),
                        FootprintFit.CoverageM(fit, fit.Mean, 1),
                        (fit.Mean - fit.Entrance) * 16f + 0.3f,
                        FootprintFit.DownhillM(fit, fit.Centre)));
                }
            }
            Debug.Log(sb.ToString());
            // The height is taken at the unrounded centre, not at a tower's lot.
            SiteCentre = new Vector3(centre.x, field.HeightAt(centre.x, centre.z), centre.z);
            Orbit.SnapTo(new Vector3(centre.x, field.HeightAt(centre.x, centre.z), centre.z),
                         35f, 28f, 30f);
            _status = "9 towers on the island at " + centre + ". N night, click selects, " +
                      "P power, B abandon";
        }
        public Vector3 SiteCentre;     // set by BuildOnIsland

        private BuildingInstance AddTower(Vector3 p, int yaw, string name, int designIndex = 0)
        {
            BuildingPackage def = PackageFor(designIndex);
            BuildingInstance t = def.Spawn(transform, p, yaw, name);
            TowerPackages.Add(def);
            // A single roll sets both flags. Below 0.1 (10%) the tower is abandoned but stays
            // powered. From 0.1 to 0.16 (6%) it is unpowered. A tower is never both.
            float roll = (float)_rng.NextDouble();
            float abandoned = roll < 0.1f ? 1f : 0f;
            float powered = (roll >= 0.1f && roll < 0.16f) ? 0f : 1f;
            // Each of the 16 window groups is switched on with a 65% chance.
            int groups = 0;
            for (int g = 0; g < 16; g++)
                if (_rng.NextDouble() < 0.65) groups |= 1 << g;
            t.GroupMask = groups;
            // Each tower gets a seed from 0 to 100, which SetAll keeps.
            t.Set(powered, abandoned, (float)_rng.NextDouble() * 100f);
            Towers.Add(t);
            return t;
        }

        private void Fixture(Vector3 at)
        {
            // The fixture always comes from Package's folder, even when Mixed is in use.
            var prefab = Resources.Load<GameObject>("Buildings/" + Package.Folder + "/scale-frontage-fixture");
            if (prefab == null) { Debug.LogWarning("Fixture not found"); return; }
            var go = UnityEngine.Object.Instantiate(prefab, transform);
            go.name = "Fixture 16 m"; go.transform.position = at;
            // A distinct colour so it reads as the fixture.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = new Color(0.9f, 0.5f, 0.2f) };
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = mat;
            // Log the fixture's extent so scale is checked by numbers, not by eye.
            var sb = new StringBuilder("Fixture in Unity (world units, tile = 16 m): ");
            foreach (var t in go.GetComponentsInChildren<Transform>())
                sb.Append(t.name + " " + (t.position - at).ToString("0.000") + "; ");
            foreach (var f in go.GetComponentsInChildren<MeshFilter>())
                sb.Append("mesh " + f.sharedMesh.name + " bounds " + f.sharedMesh.bounds.min.ToString("0.000")
                          + " .. " + f.sharedMesh.bounds.max.ToString("0.000"));
            Debug.Log(sb.ToString());
            // And a one-tile cube beside it for comparison.
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = "One tile"; cube.transform.SetParent(transform, false);
                cube.transform.position = at + new Vector3(-1.5f, 0.5f, 0f);
                cube.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = new Color(0.2f, 0.5f, 0.9f) };
            }
        }

        public void View(int n)
        {
            // Every view except 4, 5 and 6 is framed on the first tower. With no towers, the
            // camera stays where it is.
            if (Towers.Count == 0) return;
            Vector3 t0 = Towers[0].transform.position;
            switch (n)
            {
                case 1: // ground, near a right-side door
                    Orbit.SnapTo(t0 + new Vector3(0f, 0.6f, 1.5f), 200f, 8f, 4f); break;
                case 2: // tower plus its fixture
                    Orbit.SnapTo(t0 + new Vector3(0f, 2.5f, 0f), 215f, 22f, 14f); break;
                case 3: // an angled view past the first tower
                    Orbit.SnapTo(t0 + new Vector3(6f, 2f, 6f), 40f, 30f, 60f); break;
                case 4: // the whole settlement
                    Orbit.SnapTo(new Vector3(Grid * 2f, 2f, Grid * 2f), 40f, 35f, 220f); break;
                case 5: // the fixture
                    Orbit.SnapTo(new Vector3(-6f, 0.5f, 1.5f), 30f, 15f, 5f); break;
                case 6: // from above, for the window pattern
                    Orbit.SnapTo(new Vector3(Grid * 2f, 2f, Grid * 2f), 0f, 80f, 90f); break;
            }
        }

        public void SetAll(float abandoned, float powered)
        {
            // Set takes powered before abandoned, the reverse of this method's parameters.
            foreach (var t in Towers) t.Set(powered, abandoned, t.Seed);
        }

        // Night blends to near-zero day light: the sun fades, lowers and turns blue,
        // the ambient and fog go to a cool blue, and the skybox dims.
        public void SetNight(float night)
        {
            // Night is clamped to 0..1, so every blend below stays between its day and night
            // endpoints.
            Night = Mathf.Clamp01(night);
            Sun.intensity = Mathf.Lerp(_sunIntensity, 0.08f, Night);
            Sun.color = Color.Lerp(_sunDay, new Color(0.55f, 0.65f, 1f), Night);
            // The sun's pitch drops from 38 to 12 degrees. The equator and ground day colours are
            // constants here, not the values saved by RememberDay.
            Sun.transform.rotation = Quaternion.Euler(Mathf.Lerp(38f, 12f, Night), -40f, 0f);
            RenderSettings.ambientSkyColor = Color.Lerp(_ambientDay, new Color(0.08f, 0.1f, 0.18f), Night);
            RenderSettings.ambientEquatorColor = Color.Lerp(new Color(0.5f, 0.55f, 0.55f), new Color(0.06f, 0.07f, 0.1f), Night);
            RenderSettings.ambientGroundColor = Color.Lerp(new Color(0.26f, 0.28f, 0.24f), new Color(0.03f, 0.03f, 0.03f), Night);
            RenderSettings.fogColor = Color.Lerp(_fogDay, new Color(0.05f, 0.07f, 0.12f), Night);
            if (RenderSettings.skybox != null)
                RenderSettings.skybox.SetFloat("_Exposure", Mathf.Lerp(1.1f, 0.08f, Night));
        }

        public float Night;
        // Windows sometimes darken while others come on: a slow random walk on the
        // group levels while night is up.
        public void Tick()
        {
            for (int i = 0; i < 16; i++)
            {
                // New targets are only drawn while night is up. Each group has a 0.004 chance per
                // frame, about once every 4 s at 60 fps. A new target is lit at 0.4–1 with 65%
                // odds, otherwise 0.
                if (Night > 0.01f && _rng.NextDouble() < 0.004)
                    _groupTargets[i] = (float)_rng.NextDouble() < 0.65 ? 0.4f + 0.6f * (float)_rng.NextDouble() : 0f;
                // Levels keep easing even in daytime, at 0.8 per second, so going from 0 to 1
                // takes 1.25 s.
                _groups[i] = Mathf.MoveTowards(_groups[i], _groupTargets[i], Time.deltaTime * 0.8f);
            }
            BuildingLighting.Set(Night, _groups);
        }
        private void Update()
        {
            // '0' + k is the Alpha1..Alpha6 key code, matching the number row.
            for (int k = 1; k <= 6; k++) if (Input.GetKeyDown((KeyCode)('0' + k))) View(k);
            // N snaps the scene to full night or full day, whichever is farther from the current
            // value.
            if (Input.GetKeyDown(KeyCode.N)) SetNight(Night > 0.5f ? 0f : 1f);
            Tick();

            // _cam is set only by BuildFlat or BuildOnIsland, so one of them must run before the
            // first Update.
            var ray = _cam.ScreenPointToRay(Input.mousePosition);
            BuildingInstance hit = null;
            if (Physics.Raycast(ray, out var h, 2000f))
                hit = h.collider.GetComponentInParent<BuildingInstance>();
            if (hit != _hover)
            {
                // The previous tower's highlight is cleared before the new one is highlighted, so
                // only one tower is lit at a time.
                if (_hover != null) _hover.Highlight(Color.clear);
                _hover = hit;
                if (_hover != null) _hover.Highlight(new Color(0.2f, 0.5f, 1f, 0.35f));
            }
            if (_hover != null)
            {
                if (Input.GetKeyDown(KeyCode.P)) { _hover.Powered = 1f - _hover.Powered; _hover.Apply(); }
                if (Input.GetKeyDown(KeyCode.B))
                {
                    // Each tower gets at most one toggle, which stays until it reports inactive.
                    if (!_toggles.TryGetValue(_hover, out AbandonToggle tg)) { tg = new AbandonToggle(); _toggles[_hover] = tg; }
                    tg.Press(_hover.Abandoned);
                }
                if (Input.GetMouseButtonDown(0))
                    _status = _hover.name + ": powered " + _hover.Powered
                        + ", abandoned " + _hover.Abandoned.ToString("0.00")
                        + ", seed " + _hover.Seed.ToString("0.0") + ", LOD " + _hover.VisibleLod();
            }
            if (_toggles.Count > 0)
            {
                // The loop runs over a copy of the keys because removing a key from a dictionary
                // while enumerating it throws.
                foreach (var t in new List<BuildingInstance>(_toggles.Keys))
                {
                    AbandonToggle tg = _toggles[t];
                    t.Abandoned = tg.Step(t.Abandoned, Time.deltaTime, 2.5f);
                    t.Apply();
                    if (!tg.Active) _toggles.Remove(t);
                }
            }
            if (Input.GetKeyDown(KeyCode.L))
            {
                var counts = new int[4]; // culled, LOD0..2
                // VisibleLod returns -1 for culled through 2 for LOD2, hence the +1 offset into
                // the four counters.
                foreach (var t in Towers) counts[t.VisibleLod() + 1]++;
                Debug.Log("LOD use: culled " + counts[0] + ", LOD0 " + counts[1] + ", LOD1 " + counts[2]
                          + ", LOD2 " + counts[3] + " at camera distance " + Orbit.Distance.ToString("0.0"));
            }
        }

        private void OnGUI()
        {
            // The style is rebuilt on every OnGUI call.
            var st = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            UiTheme.SetAll(st, Color.white);
            GUI.Label(new Rect(14, 80, 1400, 24), "Tower A proof: " + _status, st);
            GUI.Label(new Rect(14, 100, 1400, 24), "night " + Night.ToString("0.00")
                + "   hover: " + (_hover != null ? _hover.name + " (LOD " + _hover.VisibleLod() + ")" : "none"), st);
        }
    }

    // ---------------------------------------------------------------------
    // Parses two-sided.json and splits a baked mesh's triangles into two
    // submeshes: the plain share and the share to be drawn two-sided.
    // ---------------------------------------------------------------------
    public sealed class TwoSidedSheets
    {
        [Serializable]
        public sealed class Rule
        {
            /// <summary>
            /// facing must be "side" or "any", and weight must be "zero" or "any". Parse rejects
            /// anything else.
            /// </summary>
            public string name, role, facing, weight;
            /// <summary>
            /// max_up is compared with the absolute y of the unit normal. A max_width_m of zero or
            /// less turns the width check off.
            /// </summary>
            public float max_up, max_width_m;
        }

        public readonly Rule[] Rules;
        // Metres per mesh unit (16 when the sidecar gives none); triangle widths
        // are measured in metres against each rule's max_width_m.
        private readonly float _mpu;

        private TwoSidedSheets(Rule[] rules, float mpu, List<Rect> atlas)
        {
            Rules = rules;
            _mpu = mpu;
            _atlas = atlas;
        }

        // null when there is no sidecar.
        public static TwoSidedSheets Parse(string sidecarJson, string atlasJson)
        {
            // A missing sidecar gives null, but a sidecar that is present and malformed throws.
            if (string.IsNullOrEmpty(sidecarJson)) return null;
            var doc = UnityEngine.JsonUtility.FromJson<Doc>(sidecarJson);
            if (doc == null || doc.sheets == null || doc.sheets.Length == 0)
                throw new Exception("two-sided.json lists no sheet rules");
            if (string.IsNullOrEmpty(atlasJson))
                throw new Exception("two-sided.json needs the package's atlas-layout.json to name roles");
            var atlas = new List<Rect>();
            // This matches only "name": { "uv_min": [x, y], "uv_max": [x, y] } with the keys in
            // that order. Entries laid out any other way are skipped without error.
            var rx = new Regex("\"(\\w+)\"\\s*:\\s*\\{\\s*\"uv_min\"\\s*:\\s*\\[\\s*([-\\d.eE+]+)\\s*,"
                + "\\s*([-\\d.eE+]+)\\s*\\]\\s*,\\s*\"uv_max\"\\s*:\\s*\\[\\s*([-\\d.eE+]+)\\s*,"
                + "\\s*([-\\d.eE+]+)\\s*\\]");
            foreach (Match m in rx.Matches(atlasJson))
            {
                // The invariant culture makes "0.5" parse the same in every locale.
                var inv = CultureInfo.InvariantCulture;
                atlas.Add(new Rect {
                    Name = m.Groups[1].Value,
                    Min = new Vector2(float.Parse(m.Groups[2].Value, inv),
                                      float.Parse(m.Groups[3].Value, inv)),
                    Max = new Vector2(float.Parse(m.Groups[4].Value, inv),
                                      float.Parse(m.Groups[5].Value, inv)),
                });
            }
            foreach (var r in doc.sheets)
            {
                if (atlas.Find(a => a.Name == r.role) == null)
                    throw new Exception("two-sided.json rule " + r.name + ": the atlas has no role " + r.role);
                if (r.facing != "side" && r.facing != "any")
                    throw new Exception("two-sided.json rule " + r.name + ": facing must be side or any");
                if (r.weight != "zero" && r.weight != "any")
                    throw new Exception("two-sided.json rule " + r.name + ": weight must be zero or any");
            }
            return new TwoSidedSheets(doc.sheets,
                doc.metres_per_unit > 0f ? doc.metres_per_unit : 16f, atlas);
        }

        private sealed class Rect { public string Name; public Vector2 Min, Max; }
        private readonly List<Rect> _atlas;

        [Serializable]
        private sealed class Doc
        {
            public int schema;
            public string note;
            public float metres_per_unit;
            public Rule[] sheets;
        }

        // The role rectangle a triangle's UV centroid sits in (boundary-inclusive,
        // so a centroid on an edge between two roles takes the first listed).
        private string RoleAt(Vector2 uv)
        {
            // The 1e-4 margin counts centroids that sit on a rectangle's edge as inside.
            const float eps = 1e-4f;
            foreach (var a in _atlas)
                if (uv.x >= a.Min.x - eps && uv.x <= a.Max.x + eps
                    && uv.y >= a.Min.y - eps && uv.y <= a.Max.y + eps) return a.Name;
            return null;
        }

        // The index of the first matching rule, or -1 when none matches. Weight
        // "zero" rules need uv2.y <= 0 on all three corners; without a uv2
        // channel (null) only weight "any" rules can fire.
        public int Classify(Vector3[] v, Vector2[] uv0, List<Vector2> uv2, int a, int b, int c)
        {
            string role = RoleAt((uv0[a] + uv0[b] + uv0[c]) / 3f);
            if (role == null) return -1;
            // The length of the cross product is twice the triangle's area.
            Vector3 nn = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            float n2 = nn.magnitude;
            // Degenerate triangles never match a rule, so they stay plain.
            if (n2 < 1e-12f) return -1;
            nn /= n2;
            float e0 = (v[b] - v[a]).magnitude, e1 = (v[c] - v[b]).magnitude, e2 = (v[a] - v[c]).magnitude;
            // Twice the area divided by the longest edge is the height onto that edge. For legs of
            // 0.1 units: 0.01 / 0.1414 × 16 = 1.13 m.
            float widthM = n2 / Mathf.Max(e0, Mathf.Max(e1, e2)) * _mpu;
            // uv2 counts only when it has one entry per vertex. Otherwise the triangle is treated
            // as not interior.
            bool interior = uv2 != null && uv2.Count == v.Length
                && uv2[a].y <= 0f && uv2[b].y <= 0f && uv2[c].y <= 0f;
            // The first matching rule wins, so the order of the rules matters.
            for (int i = 0; i < Rules.Length; i++)
            {
                var rule = Rules[i];
                if (rule.role != role) continue;
                if (rule.facing == "side" && Mathf.Abs(nn.y) > rule.max_up) continue;
                if (rule.weight == "zero" && !interior) continue;
                if (rule.max_width_m > 0f && widthM > rule.max_width_m) continue;
                return i;
            }
            return -1;
        }

        // A copy of the mesh with two submeshes: the untouched share, then the
        // sided share (to be wrapped in a Two Sided material). perRule gets
        // the triangle count of each rule. Every vertex and UV set is kept.
        public Mesh Split(Mesh src, out int[] perRule)
        {
            var verts = src.vertices;
            var tris = src.triangles;
            var uv0 = new List<Vector2>();
            src.GetUVs(0, uv0);
            var uv2 = new List<Vector2>();
            src.GetUVs(2, uv2);
            var uv0a = uv0.ToArray();
            perRule = new int[Rules.Length];
            var plain = new List<int>(tris.Length);
            var sided = new List<int>();
            // Trailing indices that do not make a whole triangle are dropped.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int w = Classify(verts, uv0a, uv2, tris[t], tris[t + 1], tris[t + 2]);
                if (w < 0) { plain.Add(tris[t]); plain.Add(tris[t + 1]); plain.Add(tris[t + 2]); }
                else
                {
                    perRule[w]++;
                    sided.Add(tris[t]); sided.Add(tris[t + 1]); sided.Add(tris[t + 2]);
                }
            }
            // src.triangles joins every submesh, so the copy's earlier submesh division is
            // replaced by these two.
            var mesh = UnityEngine.Object.Instantiate(src);
            mesh.name = src.name + "_twosided";
            mesh.subMeshCount = 2;
            mesh.SetTriangles(plain, 0);
            mesh.SetTriangles(sided, 1);
            // SetTriangles recomputes the bounds, so the source bounds are put back.
            mesh.bounds = src.bounds;
            return mesh;
        }
    }
}
