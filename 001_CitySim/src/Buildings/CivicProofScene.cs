/*
 * Sets up and drives a test scene for one civic building chosen by the static Spec. Build must run
 * first: it records the scene's daytime sun and ambient settings, spawns the building and a hidden
 * twin, and lays out scale marks. Configure then applies a key/value settings map in a fixed
 * order: rotation, LOD release, marks, window groups, night, normals, sun or moon, building state,
 * forced LOD and camera. View and ReferenceView place the orbit camera. Night and _groups are
 * pushed to the building shaders by SetNight and again each Update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Buildings
{
    /// Proof scene for a single civic building: the building, a twin, plot
    /// marks, and controls for view, night, power, sun and LOD
    /// (world +1 unit = one 16 source-unit tile).
    public sealed class CivicProofScene : MonoBehaviour
    {
        /// <summary>
        /// Used as the defaults for the "strength" and "nstrength" keys in Configure.
        /// </summary>
        public const float EmissionStrength = 1.8f;
        public const float NormalStrength = 0.45f;

        public BuildingPackage Package;
        public BuildingInstance Building;
        public BuildingInstance Twin;
        public OrbitCamera Orbit;
        public Light Sun;
        public float Night;

        /// <summary>
        /// Per-group window levels handed to BuildingLighting; Configure rewrites them from the
        /// "groups" key.
        /// </summary>
        readonly float[] _groups = new float[16];
        readonly List<GameObject> _context = new List<GameObject>();
        Camera _cam;
        Color _sunDay;
        Color _ambientSky, _ambientEq, _ambientGround, _fogDay;
        float _sunIntensity;
        Quaternion _sunRot;
        LightShadows _sunShadows;
        /// <summary>
        /// Built once on first use and kept for later normal-map toggles.
        /// </summary>
        Texture _flatNormal;
        /// <summary>
        /// The package material's own normal map, captured before it is first replaced so it can be
        /// restored.
        /// </summary>
        Texture _normal;
        /// <summary>
        /// Number of 90° camera steps added to every View yaw; with "fixedcam" it stays 0 while the
        /// building still turns.
        /// </summary>
        int _yawSteps;
        string _status = "";
        public static CivicSpec Spec = CivicSpec.F3;

        public static BuildingPackage LoadPackage() => Spec.LoadPackage();

        /// <summary>
        /// The captured day values are the "day" end of the SetNight lerps and the base tints for
        /// SetMoonlight, so they must be read before anything changes the light.
        /// </summary>
        public void Build(Camera cam, OrbitCamera orbit, Light sun)
        {
            _cam = cam;
            Orbit = orbit;
            Sun = sun;
            _sunShadows = sun.shadows;
            _sunDay = sun.color;
            _sunIntensity = sun.intensity;
            _sunRot = sun.transform.rotation;
            _ambientSky = RenderSettings.ambientSkyColor;
            _ambientEq = RenderSettings.ambientEquatorColor;
            _ambientGround = RenderSettings.ambientGroundColor;
            _fogDay = RenderSettings.fogColor;

            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.transform.SetParent(transform, false);
            ground.transform.position = new Vector3(0f, 0f, 0f);
            // A Unity plane is 10 units square, so 120× gives 1200 tiles, well past the ±400 orbit
            // bounds set below.
            ground.transform.localScale = new Vector3(120f, 1f, 120f);
            var floor = new Material(Shader.Find("Universal Render Pipeline/Lit"))
                { color = new Color(0.36f, 0.40f, 0.34f) };
            floor.SetFloat("_Smoothness", 0.1f);
            ground.GetComponent<MeshRenderer>().sharedMaterial = floor;

            Package = LoadPackage();
            Building = Package.Spawn(transform, Vector3.zero, 0, Spec.Key.ToUpperInvariant());
            Building.Set(1f, 0f, 0f);
            // The twin stands four tiles east and stays hidden until a Configure map contains a
            // "twin" key.
            Twin = Package.Spawn(transform, new Vector3(4f, 0f, 0f), 0, Spec.Key.ToUpperInvariant() + " twin");
            Twin.Set(1f, 0f, 0f);
            Twin.gameObject.SetActive(false);
            for (int g = 0; g < 16; g++) _groups[g] = 1f;
            BuildingLighting.Set(0f, _groups);

            MakeContext();
            // Lets the orbit pivot range ±400 tiles in X and Z.
            orbit.Bounds = new Vector2(400f, 400f);
            orbit.MinBounds = new Vector2(-400f, -400f);
            orbit.MinDistance = 0.5f;
            orbit.MaxDistance = 1500f;
            View("plot");
            _status = Spec.Label + " civic proof: 1 plot, 2 front, 3 apron, 4 mid, N night, P power, [ ] sun, L LOD";
        }

        void MakeContext()
        {
            // Near-matte Lit material used for every context mark.
            Material Flat(Color col)
            {
                var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = col };
                m.SetFloat("_Smoothness", 0.05f);
                return m;
            }
            // Creates a cube at a world position under this scene, drops its collider and records
            // it so Marks can toggle it.
            GameObject Box(string n, Vector3 pos, Vector3 size, Material m)
            {
                var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
                o.name = n;
                o.transform.SetParent(transform, false);
                o.transform.position = pos;
                o.transform.localScale = size;
                Destroy(o.GetComponent<Collider>());
                o.GetComponent<MeshRenderer>().sharedMaterial = m;
                _context.Add(o);
                return o;
            }
            Material outline = Flat(new Color(0.95f, 0.85f, 0.2f));
            Material road = Flat(new Color(0.18f, 0.18f, 0.19f));
            Material kerb = Flat(new Color(0.55f, 0.55f, 0.55f));
            // h is half the footprint in tiles, so the outline sits on the plot edge; e.g.
            // Footprint 2 gives outlines at ±1.
            float h = Spec.Footprint * 0.5f, s = Spec.Footprint;
            // Outline strips are 0.012 wide and 0.012 longer than the side so they overlap at the
            // corners.
            Box("outline S", new Vector3(0f, 0.004f, -h), new Vector3(s + 0.012f, 0.004f, 0.012f), outline);
            Box("outline N", new Vector3(0f, 0.004f, h), new Vector3(s + 0.012f, 0.004f, 0.012f), outline);
            Box("outline W", new Vector3(-h, 0.004f, 0f), new Vector3(0.012f, 0.004f, s + 0.012f), outline);
            Box("outline E", new Vector3(h, 0.004f, 0f), new Vector3(0.012f, 0.004f, s + 0.012f), outline);
            // One-tile-deep street spanning three footprints, centred half a tile beyond the north
            // edge, with the kerb strip just in front of it.
            Box("street", new Vector3(0f, 0.002f, h + 0.5f), new Vector3(3f * s, 0.004f, 1f), road);
            Box("kerb", new Vector3(0f, 0.006f, h + 0.008f), new Vector3(3f * s, 0.004f, 0.016f), kerb);
            // Unit cube resting on the ground (centre y 0.5) as a one-tile size reference.
            Box("one tile", new Vector3(-3.5f, 0.5f, -1f), new Vector3(1f, 1f, 1f),
                Flat(new Color(0.2f, 0.5f, 0.9f)));
            var figure = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            figure.name = "figure 1.8 m";
            figure.transform.SetParent(transform, false);
            Destroy(figure.GetComponent<Collider>());
            // Unity's capsule is 2 units tall, so Y scale 0.9/16 makes it 1.8/16 tiles tall, and
            // lifting its centre by the same amount rests its base on the ground.
            figure.transform.position = new Vector3(-0.76f, 0.9f / 16f, h - 0.3f);
            figure.transform.localScale = new Vector3(0.036f, 0.9f / 16f, 0.036f);
            figure.GetComponent<MeshRenderer>().sharedMaterial = Flat(new Color(0.9f, 0.3f, 0.2f));
            _context.Add(figure);
        }

        public void Marks(bool on)
        {
            foreach (var o in _context) o.SetActive(on);
        }

        /// <summary>
        /// Converts Z-up source units to the building's local space by swapping y and z and
        /// dividing by 16, then applies its transform; e.g. (16, 32, 8) becomes local (1, 0.5, 2).
        /// </summary>
        public Vector3 SourceToWorld(float x, float y, float z) =>
            Building.transform.TransformPoint(new Vector3(x, z, y) / 16f);

        public void View(string v)
        {
            if (_cam != null) _cam.orthographic = false;
            Vector3 c = Building.transform.position;
            // E.g. _yawSteps 1 turns the "plot" yaw from 180° to 270°.
            float lift = 90f * _yawSteps;
            Vector3 zone = SourceToWorld(Spec.Door.x, Spec.Door.y, Spec.Door.z);
            Vector3 hall = SourceToWorld(Spec.Second.x, Spec.Second.y, Spec.Second.z);
            switch (v)
            {
                case "plot": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 180f + lift, 38f, 7.5f); break;
                case "front": Orbit.SnapTo(c + new Vector3(0f, 0.3f, 0.4f), 180f + lift, 10f, 5.2f); break;
                case "apron": Orbit.SnapTo(zone, 180f + lift, 8f, 2.2f); break;
                case "light": Orbit.SnapTo(SourceToWorld(Spec.Wall.x, Spec.Wall.y, Spec.Wall.z), 180f + lift, 4f, 3.4f); break;
                case "lightc": Orbit.SnapTo(SourceToWorld(Spec.WallClose.x, Spec.WallClose.y, Spec.WallClose.z), 180f + lift, 4f, 1.2f); break;
                case "door": Orbit.SnapTo(zone + new Vector3(0f, 0.1f, 0f), 160f + lift, 10f, 0.8f); break;
                case "engine": Orbit.SnapTo(SourceToWorld(Spec.Props.x, Spec.Props.y, Spec.Props.z), 200f + lift, 12f, 2.6f); break;
                case "hall": Orbit.SnapTo(hall, 190f + lift, 8f, 2.4f); break;
                case "yard": Orbit.SnapTo(SourceToWorld(Spec.Yard.x, Spec.Yard.y, Spec.Yard.z), 135f + lift, 22f, 3.4f); break;
                case "rear": Orbit.SnapTo(c + new Vector3(0f, 0.25f, 0f), 0f + lift, 22f, 6.5f); break;
                case "left": Orbit.SnapTo(c + new Vector3(0f, 0.25f, 0f), 270f + lift, 22f, 6.5f); break;
                case "right": Orbit.SnapTo(c + new Vector3(0f, 0.25f, 0f), 90f + lift, 22f, 6.5f); break;
                case "top": Orbit.SnapTo(c, 180f + lift, 88f, 6f); break;
                case "mid": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 160f + lift, 28f, 16f); break;
                case "lod1": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 160f + lift, 30f, 90f); break;
                case "far": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 160f + lift, 34f, 240f); break;
                case "cars": Orbit.SnapTo(SourceToWorld(Spec.Props.x, Spec.Props.y, Spec.Props.z), 120f + lift, 16f, 1.7f); break;
                case "cars2": Orbit.SnapTo(SourceToWorld(Spec.Props.x, Spec.Props.y, Spec.Props.z), 185f + lift, 24f, 2.4f); break;
                case "sign": Orbit.SnapTo(SourceToWorld(Spec.Sign.x, Spec.Sign.y, Spec.Sign.z), 175f + lift, 6f, 1.6f); break;
                case "vehicle": Orbit.SnapTo(hall, 185f + lift, 12f, 1.8f); break;
                case "garage": Orbit.SnapTo(SourceToWorld(18.5f, 19.0f, 2.0f), 150f + lift, 20f, 3.2f); break;
                case "rail": Orbit.SnapTo(SourceToWorld(24f, -4f, 1f), 90f + lift, 10f, 2.4f); break;
                case "pair": Orbit.SnapTo(new Vector3(2f, 0.3f, 0f), 180f + lift, 30f, 11f); break;
                // Orthographic size is half the view height, so the reference width in tiles is
                // divided by aspect and halved; e.g. RefWidthM 32 at aspect 2 gives 32/16/2×0.5 =
                // 0.5.
                case "ref": { _cam.orthographic = true; _cam.orthographicSize = Spec.RefWidthM / 16f / _cam.aspect * 0.5f;
                    Orbit.SnapTo(c + new Vector3(0f, Spec.RefTargetM / 16f, 0f), 135f + lift, 30f, 40f); break; }
            }
            // Any non-"ref" name, including an unknown one, leaves a perspective camera; unknown
            // names do not move it.
            if (!v.StartsWith("ref")) _cam.orthographic = false;
        }

        /// <summary>
        /// Same framing as the "ref" view, but the yaw is given directly: 135° minus blenderYaw
        /// instead of the camera step offset.
        /// </summary>
        public void ReferenceView(int blenderYaw)
        {
            _cam.orthographic = true;
            _cam.orthographicSize = Spec.RefWidthM / 16f / _cam.aspect * 0.5f;
            Orbit.SnapTo(Building.transform.position + new Vector3(0f, Spec.RefTargetM / 16f, 0f),
                135f - blenderYaw, 30f, 40f);
        }

        public void SetSun(float yaw, float pitch)
        {
            // NaN yaw puts back the rotation captured in Build; pitch is then ignored.
            if (float.IsNaN(yaw)) { Sun.transform.rotation = _sunRot; return; }
            Sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        public void SetNight(float night)
        {
            // Clamped so the lerps never pass the night targets; 0 restores the captured day
            // values exactly.
            Night = Mathf.Clamp01(night);
            Sun.intensity = Mathf.Lerp(_sunIntensity, 0.08f, Night);
            Sun.color = Color.Lerp(_sunDay, new Color(0.55f, 0.65f, 1.0f), Night);
            RenderSettings.ambientSkyColor = Color.Lerp(_ambientSky, new Color(0.08f, 0.1f, 0.18f), Night);
            RenderSettings.ambientEquatorColor = Color.Lerp(_ambientEq, new Color(0.06f, 0.07f, 0.1f), Night);
            RenderSettings.ambientGroundColor = Color.Lerp(_ambientGround, new Color(0.03f, 0.03f, 0.03f), Night);
            RenderSettings.fogColor = Color.Lerp(_fogDay, new Color(0.05f, 0.07f, 0.12f), Night);
            if (RenderSettings.skybox != null)
                RenderSettings.skybox.SetFloat("_Exposure", Mathf.Lerp(1.1f, 0.08f, Night));
            // Pushes the night level and current groups to the building shaders straight away, not
            // waiting for Update.
            BuildingLighting.Set(Night, _groups);
        }

        /// Cool, moon-like directional light without shadows for night diagnostics.
        public void SetMoonlight(float yaw, float pitch)
        {
            // Does not change Night; tints are taken from the captured day values, and ground
            // ambient stays at its day colour.
            Sun.color = new Color(0.76f, 0.86f, 1.0f);
            Sun.intensity = 1.25f;
            Sun.shadows = LightShadows.None;
            Sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            Color tint = new Color(0.8f, 0.9f, 1.1f);
            RenderSettings.ambientSkyColor = _ambientSky * tint;
            RenderSettings.ambientEquatorColor = _ambientEq * tint;
            RenderSettings.ambientGroundColor = _ambientGround;
            RenderSettings.fogColor = _fogDay * new Color(0.45f, 0.5f, 0.7f);
            if (RenderSettings.skybox != null) RenderSettings.skybox.SetFloat("_Exposure", 0.85f);
        }

        public void SetNormalMaps(bool on)
        {
            if (_flatNormal == null)
            {
                // Linear 4×4 texture holding (0.5, 0.5, 1), a flat tangent-space normal.
                var tex = new Texture2D(4, 4, TextureFormat.RGBAHalf, false, true);
                Color[] px = new Color[16];
                for (int i = 0; i < 16; i++) px[i] = new Color(0.5f, 0.5f, 1.0f, 1f);
                tex.SetPixels(px);
                tex.Apply();
                _flatNormal = tex;
            }
            // Runs before any swap, so the stored texture is the material's own map even when the
            // first call turns normals off.
            if (_normal == null) _normal = Package.Material.GetTexture("_NormalMap");
            Package.Material.SetTexture("_NormalMap", on ? _normal : _flatNormal);
        }

        public string Configure(Dictionary<string, string> s)
        {
            // Looks up a key, falling back to its default; all numbers parse with the invariant
            // culture.
            string Get(string k, string d) => s.TryGetValue(k, out string v) ? v : d;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            _yawSteps = int.Parse(Get("yaw", "0"), ci);
            // fixedcam keeps the default framing while the building yaws.
            int camSteps = Get("fixedcam", "0") == "1" ? 0 : _yawSteps;
            // op keeps the requested yaw for the building and the returned string, while _yawSteps
            // now holds the camera step used by View.
            int op = _yawSteps;
            _yawSteps = camSteps;
            // The building yaws 180° plus 90° per step; the sun and look yaws below use camSteps
            // so they follow the camera.
            Building.transform.rotation = Quaternion.Euler(0f, 180f + 90f * op, 0f);
            // Releases any forced LOD from an earlier call; the "lod" key is applied later.
            Building.GetComponent<UnityEngine.LODGroup>().ForceLOD(-1);
            Twin.gameObject.SetActive(s.ContainsKey("twin"));
            Twin.GetComponent<UnityEngine.LODGroup>().ForceLOD(-1);
            Marks(Get("marks", "1") == "1");
            string groupMode = Get("groups", "ones");
            for (int i = 0; i < 16; i++)
                _groups[i] = groupMode == "ones" ? 1f : (groupMode == "g" + i ? 1f : 0f);
            // Runs after the groups loop, so the new window levels reach the shaders here.
            SetNight(float.Parse(Get("night", "0"), ci));
            SetNormalMaps(Get("normals", "1") == "1");
            Package.Material.SetFloat("_EmissionStrength", float.Parse(Get("strength", EmissionStrength.ToString(ci)), ci));
            Package.Material.SetFloat("_NormalStrength", float.Parse(Get("nstrength", NormalStrength.ToString(ci)), ci));
            // Put back the captured shadow mode, which an earlier SetMoonlight may have turned
            // off.
            Sun.shadows = _sunShadows;
            // Follows SetNight, so moonlight colours and ambient win over the night lerps.
            if (Get("moon", "0") == "1")
                SetMoonlight(float.Parse(Get("sunyaw", (200f + 90f * camSteps).ToString(ci)), ci),
                    float.Parse(Get("sunpitch", "40"), ci));
            Shader.SetGlobalFloat("_CitySimBuildingDebug", float.Parse(Get("debug", "0"), ci));
            // Without moon: an explicit "sunyaw", then "front", else the captured default.
            if (Get("moon", "0") != "1")
            {
                if (s.ContainsKey("sunyaw"))
                    SetSun(float.Parse(Get("sunyaw", "0"), ci), float.Parse(Get("sunpitch", "15"), ci));
                else if (Get("sun", "default") == "front")
                    SetSun(200f + 90f * camSteps, 38f);   // lit window fronts
                else SetSun(float.NaN, float.NaN);         // NaN = restore scene default
            }
            Building.Powered = float.Parse(Get("power", "1"), ci);
            Building.Abandoned = float.Parse(Get("abandon", "0"), ci);
            Building.Seed = float.Parse(Get("seed", "0"), ci);
            // 65535 sets all sixteen GroupMask bits.
            Building.GroupMask = int.Parse(Get("mask", "65535"), ci);
            Building.Apply();
            // "twin" holds "powered,abandoned"; a missing second value means not abandoned.
            string[] tw = Get("twin", "1,0").Split(',');
            Twin.Powered = float.Parse(tw[0], ci);
            Twin.Abandoned = tw.Length > 1 ? float.Parse(tw[1], ci) : 0f;
            Twin.Apply();
            // -1 leaves LOD choice to the LODGroup; 0..2 pins a level.
            int forceLod = int.Parse(Get("lod", "-1"), ci);
            Building.GetComponent<UnityEngine.LODGroup>().ForceLOD(forceLod);
            // "refyaw" takes precedence over "view".
            if (s.ContainsKey("refyaw")) ReferenceView(int.Parse(s["refyaw"], ci));
            else View(Get("view", "plot"));
            // Six comma values: source x, y, z target, then yaw (plus camera steps), pitch and
            // distance; this overrides the framing chosen above.
            if (s.ContainsKey("look"))
            {
                string[] lk = s["look"].Split(',');
                _cam.orthographic = false;
                Orbit.SnapTo(SourceToWorld(float.Parse(lk[0], ci), float.Parse(lk[1], ci), float.Parse(lk[2], ci)),
                    float.Parse(lk[3], ci) + 90f * camSteps, float.Parse(lk[4], ci), float.Parse(lk[5], ci));
            }
            // Status line; the expected LOD uses the camera position just set.
            return Spec.Label + " yaw " + op + " view " + Get("view", "plot")
                + (s.ContainsKey("refyaw") ? " refyaw " + s["refyaw"] : "") + ", night " + Night
                + ", powered " + Get("power", "1") + ", abandoned " + Get("abandon", "0")
                + ", normals " + Get("normals", "1")
                + ", expected LOD " + ExpectedLod(Building) + " at " + Orbit.Distance.ToString("0.#", ci) + " tiles";
        }

        /// <summary>
        /// Rebuilds the LODGroup's screen-height test: world size over the largest lossy scale
        /// axis, half of it divided by distance × tan(half FOV), times lodBias. E.g. size 2,
        /// distance 10, FOV 60° gives 1/(10×0.577) ≈ 0.173.
        /// </summary>
        public int ExpectedLod(BuildingInstance b)
        {
            var g = b.GetComponent<LODGroup>();
            float scale = Mathf.Max(Mathf.Abs(b.transform.lossyScale.x),
                Mathf.Max(Mathf.Abs(b.transform.lossyScale.y), Mathf.Abs(b.transform.lossyScale.z)));
            float size = g.size * scale;
            Vector3 center = b.transform.TransformPoint(g.localReferencePoint);
            float distance = Vector3.Distance(_cam.transform.position, center);
            float height = size * 0.5f / (distance * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * QualitySettings.lodBias;
            LOD[] lods = g.GetLODs();
            // Levels are checked in order and the first whose threshold the height reaches wins;
            // -1 means below every threshold.
            for (int i = 0; i < lods.Length; i++)
                if (height >= lods[i].screenRelativeTransitionHeight) return i;
            return -1;
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Alpha1)) View("plot");
            if (Input.GetKeyDown(KeyCode.Alpha2)) View("front");
            if (Input.GetKeyDown(KeyCode.Alpha3)) View("apron");
            if (Input.GetKeyDown(KeyCode.Alpha4)) View("mid");
            if (Input.GetKeyDown(KeyCode.N)) SetNight(Night > 0.5f ? 0f : 1f);
            if (Input.GetKeyDown(KeyCode.P))
            {
                Building.Powered = 1f - Building.Powered;
                Building.Apply();
            }
            // Multiplying on the left turns the sun about world Y at 60° per second.
            if (Input.GetKey(KeyCode.LeftBracket))
                Sun.transform.rotation = Quaternion.Euler(0f, -60f * Time.deltaTime, 0f) * Sun.transform.rotation;
            if (Input.GetKey(KeyCode.RightBracket))
                Sun.transform.rotation = Quaternion.Euler(0f, 60f * Time.deltaTime, 0f) * Sun.transform.rotation;
            if (Input.GetKeyDown(KeyCode.L))
                Debug.Log(Spec.Label + ": expected LOD " + ExpectedLod(Building) + " at camera distance " + Orbit.Distance.ToString("0.0"));
            // Re-pushed every frame so the shader globals keep matching Night and _groups.
            BuildingLighting.Set(Night, _groups);
        }

        void OnGUI()
        {
            // Style is rebuilt on each GUI pass and used for both status lines.
            var style = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            UiTheme.SetAll(style, Color.white);
            GUI.Label(new Rect(14f, 80f, 1400f, 24f), _status, style);
            GUI.Label(new Rect(14f, 100f, 1400f, 24f),
                "powered " + Building.Powered + ", night " + Night.ToString("0.00")
                + ", expected LOD " + ExpectedLod(Building), style);
        }
    }
}
