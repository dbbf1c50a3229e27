/*
 * Stages building packages side by side for inspection and drives them from string settings. Build
 * loads each package, applies its look, spawns the buildings and a hidden twin, and records the
 * sun and ambient lighting as the day baseline. It must run before the other methods, which read
 * that state. Configure parses a key-value dictionary and uses it to do several things in turn:
 * pick the shown entry, turn and show or hide buildings, blend night lighting, toggle material
 * features, set power and abandonment, force a LOD and frame the camera through View. It then
 * returns a status line that includes the LOD that ExpectedLod predicts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CitySim.Buildings
{
    /// Captured proof stage for the selected real package.
    public sealed class PackageProofScene : MonoBehaviour
    {
        /// <summary>
        /// Filled by Build in order. An entry's index sets its local x position, which is the index
        /// times Spacing.
        /// </summary>
        public readonly List<Entry> Entries = new();
        public BuildingInstance Twin;
        public OrbitCamera Orbit;
        public Light Sun;
        public float Night;
        /// <summary>
        /// Index into Entries of the shown building. Configure sets it, and Shown reads it without
        /// a range check.
        /// </summary>
        public int Current;
        /// <summary>
        /// Each entry's own normal map, keyed by Name and captured the first time SetNormalMaps
        /// meets that name, so later calls can restore it. Entries that share a Name share one
        /// slot.
        /// </summary>
        readonly Dictionary<string, Texture> _normals = new();
        private UnityEngine.Camera _cam;
        /// <summary>
        /// Day values captured by Build. SetNight lerps from them, and SetMoonlight scales them.
        /// </summary>
        Color _sunDay, _ambientSky, _ambientEq, _ambientGround, _fogDay;
        float _sunIntensity, _pitch = 18f;
        Quaternion _sunRot;
        LightShadows _sunShadows;
        /// <summary>
        /// Sixteen per-group lighting weights that Configure fills and SetNight passes to
        /// BuildingLighting.Set.
        /// </summary>
        readonly float[] _groups = new float[16];
        public string Status = "";

        /// <summary>
        /// _yawSteps is the number of quarter turns applied to the shown footprint. _camSteps is
        /// the number of quarter turns applied to the camera views, and it is zero when fixedcam is
        /// set.
        /// </summary>
        int _yawSteps, _camSteps;

        /// <summary>
        /// Requires Build to have added at least one entry.
        /// </summary>
        public Entry Shown => Entries[Current];

        /// Stages the entries in a row along x, Spacing apart (where "all" frames them), each
        /// package loaded and given its look, with a hidden twin of the first, and captures the
        /// day lighting that SetNight and Configure blend from.
        public void Build(Camera cam, OrbitCamera orbit, Light sun, List<Entry> entries)
        {
            _cam = cam; Orbit = orbit; Sun = sun;
            // Captured before any night or moon call changes the sun, so SetSun's NaN branch and
            // Configure's shadow restore return to these values.
            _sunShadows = sun.shadows; _sunDay = sun.color; _sunIntensity = sun.intensity; _sunRot = sun.transform.rotation;
            _ambientSky = RenderSettings.ambientSkyColor; _ambientEq = RenderSettings.ambientEquatorColor;
            _ambientGround = RenderSettings.ambientGroundColor; _fogDay = RenderSettings.fogColor;
            foreach (var e in entries)
            {
                // A preloaded Package is kept; otherwise one is loaded from Folder and Id.
                e.Package ??= BuildingPackage.Load(e.Folder, e.Id);
                // The array is cloned, so later edits to the package's transitions leave the
                // Look's array unchanged.
                if (e.Look.Transitions != null) e.Package.LodTransitions = (float[])e.Look.Transitions.Clone();
                // A negative Emission or Normal (the Look default is -1) leaves the material's own
                // value in place.
                if (e.Look.Emission >= 0) e.Package.Material.SetFloat("_EmissionStrength", e.Look.Emission);
                if (e.Look.Normal >= 0) e.Package.Material.SetFloat("_NormalStrength", e.Look.Normal);
                // Groups is assigned by reference, so the entry and the Look share one array.
                if (e.Look.Groups != null) e.Groups = e.Look.Groups;
                e.Footprint = e.Package.FootprintTiles;
                e.Height = e.Package.Lods[0].bounds.max.y;
                Entries.Add(e);
            }
            // Spawning waits until every entry is loaded because Spacing takes the maximum
            // Footprint over all entries. Spawning inside the first loop would place the early
            // entries with a partial maximum.
            for (int k = 0; k < Entries.Count; k++)
            {
                Entries[k].Building = Entries[k].Package.Spawn(transform, new Vector3(Spacing * k, 0, 0), 0, Entries[k].Name);
                Entries[k].Model = Entries[k].Building.gameObject;
            }
            // The twin sits one Spacing along x, where entry 1 also sits. It stays hidden until
            // Configure selects pair.
            Twin = Entries[0].Package.Spawn(transform, new Vector3(Spacing, 0, 0), 0, Entries[0].Name + " twin");
            Twin.gameObject.SetActive(false);
        }

        /// Centre to centre: the pair view and Configure's twin offset.
        public float Spacing
        {
            // Example: footprints 2 and 3 give a maximum of 3 and a Spacing of 4.5. Because m
            // starts at 1, an empty list or all-zero footprints still give 2.5.
            get { int m = 1; foreach (var e in Entries) m = Mathf.Max(m, e.Footprint); return m + 1.5f; }
        }

        /// Distance at which a half angle of 19 degrees fits a box of the given
        /// footprint and height, with a 25% margin above and 70% around.
        static float FitDistance(float footprint, float height)
            => Mathf.Max(height * 1.25f, footprint * 1.7f) / (2f * Mathf.Tan(19f * Mathf.Deg2Rad));

        /// Camera distance at which the given LOD transition occurs for the model's
        /// own bounds.
        public float SwitchDistance(Entry e, int index)
        {
            // LODGroup.size is in local units, so it is scaled by the largest absolute world scale
            // axis.
            float size = e.Building.GetComponent<LODGroup>().size * Mathf.Max(
                Mathf.Abs(e.Building.transform.lossyScale.x),
                Mathf.Abs(e.Building.transform.lossyScale.y),
                Mathf.Abs(e.Building.transform.lossyScale.z));
            // Solves size/2 / (d·tan(fov/2)) · lodBias = t for d. Example: size 4, transition 0.5,
            // a 60-degree fov and bias 1 give 2 / (0.5 · 0.577) ≈ 6.93.
            return size * .5f / (e.Package.LodTransitions[index]
                * Mathf.Tan(_cam.fieldOfView * .5f * Mathf.Deg2Rad)) * QualitySettings.lodBias;
        }

        /// A named composition around the shown twin's footprint and height.
        public void View(string v)
        {
            // The framings assume a perspective camera, so orthographic mode is switched off
            // first.
            if (_cam != null) _cam.orthographic = false;
            var e = Entries[Current];
            var p = e.Building.transform.position;
            float w = e.Footprint, h = Mathf.Max(e.Height, .05f);
            float spin = 90f * _camSteps;
            // View reads transitions 0 to 2, so each shown package needs at least three
            // LodTransitions.
            float d0 = SwitchDistance(e, 0), d1 = SwitchDistance(e, 1), d2 = SwitchDistance(e, 2);
            float fit = FitDistance(w, h);
            // near keeps the default close view inside LOD0 by taking the smaller of the padded
            // fit distance and 60% of the first switch distance.
            float near = Mathf.Min(fit * 1.05f, d0 * .6f);
            var rot = Quaternion.Euler(0, spin, 0);
            switch (v)
            {
                case "pair":
                {
                    // Aims midway between the shown building and the point one Spacing further
                    // along x, where Configure places the twin.
                    Orbit.SnapTo(new Vector3(p.x + Spacing * .5f, h * .5f, 0f), 195f, 14f,
                        fit * 1.6f + Spacing);
                    break;
                }
                case "front":
                    // The offsets are rotated by spin, so the close-up views follow the footprint
                    // as Configure's yaw turns it.
                    Orbit.SnapTo(p + rot * new Vector3(0, h * .12f, w * .3f), 196f + spin, 8f,
                        2.2f * w + .3f * h);
                    break;
                case "plot":
                    Orbit.SnapTo(p + new Vector3(0, h * .3f, 0), 180f + spin, 38f,
                        2.6f * w + h);
                    break;
                case "door":
                    Orbit.SnapTo(p + rot * new Vector3(0, .08f, w * .45f), 200f + spin, 8f,
                        Mathf.Max(.8f, .9f * w));
                    break;
                case "doorway":
                    Orbit.SnapTo(p + rot * new Vector3(0, 1f / 64f, .275f), 186f + spin,
                        32f, .3f);
                    break;
                case "doorlow":
                    Orbit.SnapTo(p + rot * new Vector3(0, 0.0125f, .275f), 184f + spin,
                        8f, .22f);
                    break;
                case "boards":
                    Orbit.SnapTo(p + rot * new Vector3(0, .05f + h * .04f, w * .4f), 192f + spin,
                        5f, Mathf.Max(.9f, .9f * w));
                    break;
                case "light":
                    Orbit.SnapTo(p + rot * new Vector3(0, h * .15f, w * .3f), 180f + spin, 4f,
                        1.8f * w + .2f * h);
                    break;
                case "lamp":
                    Orbit.SnapTo(p + rot * new Vector3(0, .14375f, .29f), 192f + spin,
                        4f, .3f);
                    break;
                case "plinth":
                    Orbit.SnapTo(p + rot * new Vector3(-.35f, .016875f, -.184375f),
                        90f + spin, 20f, .16f);
                    break;
                case "mid":
                    // mid, lod1, far and crown use fixed yaws that ignore spin.
                    Orbit.SnapTo(p + new Vector3(0, h * .5f, 0), 212f, _pitch,
                        Mathf.Min(fit * 1.05f, d0 * .6f));
                    break;
                case "lod1":
                    // The geometric mean of two switch distances falls between them on a
                    // logarithmic scale, which keeps the camera inside LOD1's range; far does the
                    // same for LOD2. Example: d0 10 and d1 40 give 20.
                    Orbit.SnapTo(p + new Vector3(0, h * .5f, 0), 212f, 22f,
                        Mathf.Sqrt(d0 * d1));
                    break;
                case "far":
                    Orbit.SnapTo(p + new Vector3(0, h * .5f, 0), 215f, 30f, Mathf.Sqrt(d1 * d2));
                    break;
                case "all":
                {
                    // Entries sit from local x 0 to Spacing·(Count−1), so this centres on the row,
                    // using the shown entry's height.
                    float every = Spacing * (Entries.Count - 1);
                    var c = new Vector3(every * .5f, h * .5f, 0);
                    Orbit.SnapTo(c, 205f, 20f, FitDistance(Spacing * Entries.Count, h) * 1.1f);
                    break;
                }
                case "rear":
                    Orbit.SnapTo(p + new Vector3(0, h * .5f, 0), 0f + spin, 22f, near * .9f);
                    break;
                case "left":
                    Orbit.SnapTo(p + new Vector3(0, h * .5f, 0), 270f + spin, 22f, near * .9f);
                    break;
                case "right":
                    Orbit.SnapTo(p + new Vector3(0, h * .5f, 0), 90f + spin, 22f, near * .9f);
                    break;
                case "top":
                    Orbit.SnapTo(p, 180f + spin, 88f, fit * 1.3f);
                    break;
                case "ref":
                    Orbit.SnapTo(p + new Vector3(0, h * .45f, 0), 145f + spin, 30f, fit * 1.4f);
                    break;
                case "crown":
                    Orbit.SnapTo(p + new Vector3(0, h * .9f, 0), 210f, 24f,
                        Mathf.Max(1f, h * .35f + w));
                    break;
                // Unrecognised names get the same target, yaw, pitch and distance as mid, because
                // mid's distance equals near.
                default:
                    Orbit.SnapTo(p + new Vector3(0, h * .5f, 0), 212f, _pitch, near);
                    break;
            }
        }

        public void SetSun(float yaw, float pitch)
        {
            // A NaN yaw restores the rotation captured in Build, and pitch is ignored in that
            // case.
            Sun.transform.rotation = float.IsNaN(yaw) ? _sunRot : Quaternion.Euler(pitch, yaw, 0);
        }

        public void SetNight(float night)
        {
            // Each target is lerped from the captured day values, so the result depends only on
            // this call's value, and 0 restores the day colours and intensity.
            Night = Mathf.Clamp01(night);
            Sun.intensity = Mathf.Lerp(_sunIntensity, .08f, Night);
            Sun.color = Color.Lerp(_sunDay, new Color(.55f, .65f, 1f), Night);
            RenderSettings.ambientSkyColor = Color.Lerp(_ambientSky, new Color(.08f, .10f, .18f), Night);
            RenderSettings.ambientEquatorColor = Color.Lerp(_ambientEq, new Color(.06f, .07f, .10f), Night);
            RenderSettings.ambientGroundColor = Color.Lerp(_ambientGround, new Color(.03f, .03f, .03f), Night);
            RenderSettings.fogColor = Color.Lerp(_fogDay, new Color(.05f, .07f, .12f), Night);
            if (RenderSettings.skybox != null)
                RenderSettings.skybox.SetFloat("_Exposure", Mathf.Lerp(1.1f, 0.08f, Night));
            BuildingLighting.Set(Night, _groups);
        }

        public void SetMoonlight(float yaw, float pitch)
        {
            // Overwrites the sun outright instead of blending with Night. Configure restores
            // shadows before each possible call to this method.
            Sun.color = new Color(.76f, .86f, 1); Sun.intensity = 1.25f; Sun.shadows = LightShadows.None;
            Sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
            var cool = new Color(.8f, .9f, 1.1f);
            RenderSettings.ambientSkyColor = _ambientSky * cool;
            RenderSettings.ambientEquatorColor = _ambientEq * cool;
            RenderSettings.ambientGroundColor = _ambientGround;
            RenderSettings.fogColor = _fogDay * new Color(.45f, .5f, .7f);
            if (RenderSettings.skybox != null) RenderSettings.skybox.SetFloat("_Exposure", .85f);
        }

        Texture _flatNormal;
        /// Swaps every entry's normal map for a flat one, or restores its own.
        public void SetNormalMaps(bool on)
        {
            // The flat texture is built once and reused. It is linear (the last argument is true),
            // so the colour 0.5, 0.5, 1 reads as an unperturbed tangent-space normal.
            if (_flatNormal == null)
            {
                var flat = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
                var px = new Color[16];
                for (int i = 0; i < px.Length; i++) px[i] = new Color(.5f, .5f, 1, 1);
                flat.SetPixels(px); flat.Apply(); _flatNormal = flat;
            }
            foreach (var e in Entries)
            {
                // Each original map is recorded only once per Name, before any swap, so switching
                // off and then on again returns the package's own map.
                if (!_normals.ContainsKey(e.Name)) _normals[e.Name] = e.Package.Material.GetTexture("_NormalMap");
                e.Package.Material.SetTexture("_NormalMap", on ? _normals[e.Name] : _flatNormal);
            }
        }

        /// Walks one building from fully abandoned back to recovery with the
        /// abandonment toggle. Returns the number of steps taken.
        public int Recover(int i)
        {
            var b = Entries[i].Building;
            // Starts from fully abandoned and pushes that state through Apply before the toggle is
            // pressed.
            b.Abandoned = 1;
            b.Apply();
            // A fresh toggle rather than Entry.Toggle, so the entry's own toggle state is left
            // alone.
            var toggle = new AbandonToggle();
            toggle.Press(b.Abandoned);
            int steps = 0;
            // Steps at 1/60 with the 2.5 argument until the toggle goes inactive. The 100000 cap
            // ends the loop if it never does.
            while (toggle.Active && steps < 100000)
            {
                b.Abandoned = toggle.Step(b.Abandoned, 1f / 60f, 2.5f);
                b.Apply();
                steps++;
            }
            return steps;
        }

        /// The LOD the group selects for a building from the current camera distance.
        public int ExpectedLod(BuildingInstance b)
        {
            var group = b.GetComponent<LODGroup>();
            float size = group.size * Mathf.Max(
                Mathf.Abs(b.transform.lossyScale.x),
                Mathf.Abs(b.transform.lossyScale.y),
                Mathf.Abs(b.transform.lossyScale.z));
            // Distance is measured to the group's reference point in world space.
            var worldCenter = b.transform.TransformPoint(group.localReferencePoint);
            float dist = Vector3.Distance(_cam.transform.position, worldCenter);
            // The same relative-height formula as SwitchDistance, evaluated at the current
            // distance.
            float realSize = size * 0.5f / (dist * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * QualitySettings.lodBias;
            var lods = group.GetLODs();
            // The first LOD whose transition height the relative size reaches is returned, or -1
            // when the size is below every threshold.
            for (int i = 0; i < lods.Length; i++)
            {
                if (realSize >= lods[i].screenRelativeTransitionHeight) return i;
            }
            return -1;
        }

        /// Returns a human-readable status; throws on malformed values.
        ///
        /// Unknown keys are ignored on purpose.
        public string Configure(Dictionary<string, string> s)
        {
            var inv = CultureInfo.InvariantCulture;
            // Looks up a key and falls back to the given default when the key is absent.
            string Str(string k, string d) => s.TryGetValue(k, out var v) ? v : d;
            // Defaults to the middle entry. For example, five entries give index 2 and one entry
            // gives index 0.
            var only = Str("only", Entries.Count > 1 ? Entries[Entries.Count / 2].Name : Entries[0].Name);
            int hit = Entries.FindIndex(e => e.Name == only);
            // A name match wins. Otherwise a numeric value is read as an index, and it is ignored
            // when it is out of range.
            if (hit < 0 && int.TryParse(only, out int byIndex) && byIndex >= 0 && byIndex < Entries.Count) hit = byIndex;
            bool all = only == "all", pair = only == "pair";
            // With no match, pair selects entry 0 and anything else selects entry 1, or entry 0
            // when there is only one. all then overrides this with the middle entry, for example
            // index 2 of 4.
            Current = hit >= 0 ? hit : (pair ? 0 : Mathf.Min(1, Entries.Count - 1));
            if (all) Current = Mathf.Min(Entries.Count / 2, Entries.Count - 1);
            // "yaw" turns the shown footprint; the camera turns with it unless
            // "fixedcam" is set.
            _yawSteps = int.Parse(Str("yaw", "0"), inv);
            _camSteps = Str("fixedcam", "0") == "1" ? 0 : _yawSteps;
            Twin.gameObject.SetActive(pair);
            if (pair) Twin.transform.position = Entries[0].Building.transform.position + new Vector3(Spacing, 0, 0);
            for (int k = 0; k < Entries.Count; k++)
            {
                var b = Entries[k].Building;
                // Every building faces 180 degrees. Only the shown one, or every one under all,
                // gets the extra quarter turns; for example, yaw 1 gives 270.
                b.transform.rotation = Quaternion.Euler(0, 180f + 90f * (k == Current || all ? _yawSteps : 0), 0);
                // Shown are every entry under all, the current entry, and entry 0 under pair.
                b.gameObject.SetActive(all || k == Current || (pair && k == 0));
                // An explicit seed overrides each building's own.
                b.Set(1, 0, s.ContainsKey("seed") ? float.Parse(s["seed"], inv) : b.Seed);
                // ForceLOD(-1) returns visible buildings to automatic selection until the lod key
                // is applied further down.
                if (b.gameObject.activeSelf) b.GetComponent<LODGroup>().ForceLOD(-1);
            }
            var groupKey = Str("groups", "family");
            // family copies the shown entry's Groups, preview uses the shared preview set, ones
            // sets all weights to one, and gN lights only group N. Any other key zeroes all 16.
            for (int gi = 0; gi < 16; gi++)
                _groups[gi] = groupKey == "family" ? Shown.Groups[gi]
                    : groupKey == "preview" ? BuildingLighting.PreviewGroups[gi]
                    : groupKey == "ones" ? 1f : groupKey == "g" + gi ? 1f : 0f;
            // SetNight applies the new group weights now. The same Set call is repeated at the
            // end, after the other lighting changes.
            SetNight(float.Parse(Str("night", "0"), inv));
            SetNormalMaps(Str("normals", "1") == "1");
            // Shadows are restored on every call because SetMoonlight turns them off.
            Sun.shadows = _sunShadows;
            if (Str("moon", "0") == "1")
                SetMoonlight(float.Parse(Str("sunyaw", (200f + 90f * _camSteps).ToString(inv)), inv),
                    float.Parse(Str("sunpitch", "40"), inv));
            if (s.ContainsKey("nstrength"))
                foreach (var e in Entries)
                    e.Package.Material.SetFloat("_NormalStrength", float.Parse(s["nstrength"], inv));
            Shader.SetGlobalFloat("_CitySimBuildingDebug", float.Parse(Str("debug", "0"), inv));
            // _PlantCount is the package's plant count, or 0 when plants is not 1 or the package
            // has no plant list.
            for (int k = 0; k < Entries.Count; k++)
                Entries[k].Package.Material.SetFloat("_PlantCount",
                    Str("plants", "1") == "1" && Entries[k].Package.Plants != null ? Entries[k].Package.Plants.Count : 0);
            for (int k = 0; k < Entries.Count; k++)
            {
                var roles = Entries[k].Package.Atlas;
                // Packages without an atlas skip the role, glass and ground settings.
                if (roles == null) continue;
                if (Str("roles", "1") == "1") roles.ApplyTo(Entries[k].Package.Material);
                else
                {
                    Entries[k].Package.Material.DisableKeyword("_ATLAS_ROLES");
                    Entries[k].Package.Material.DisableKeyword("_GROUND_ROLES");
                    Entries[k].Package.Material.SetVector("_AtlasRoles", Vector4.zero);
                }
                if (s.ContainsKey("glassroles"))
                {
                    // Up to four comma-separated values are read. Missing slots stay -1, and any
                    // extras are ignored.
                    var gp = s["glassroles"].Split(',');
                    float[] gv = { -1f, -1f, -1f, -1f };
                    for (int gi = 0; gi < gp.Length && gi < 4; gi++) gv[gi] = float.Parse(gp[gi], inv);
                    Entries[k].Package.Material.SetVector("_GlassRoles", new Vector4(gv[0], gv[1], gv[2], gv[3]));
                }
                // Turning ground off runs after the roles are applied, so it clears the ground
                // keyword and parameters that ApplyTo may have set.
                if (roles.Ground != null && Str("ground", "1") == "0")
                {
                    Entries[k].Package.Material.DisableKeyword("_GROUND_ROLES");
                    Entries[k].Package.Material.SetVector("_GroundParams", Vector4.zero);
                }
            }
            // Without moon, sunyaw sets the sun directly with a pitch that defaults to 15.
            // sun=front aims the sun from 200 plus the camera turn at a pitch of 38. Otherwise the
            // rotation from Build is restored.
            if (!(Str("moon", "0") == "1"))
            {
                if (s.ContainsKey("sunyaw")) SetSun(float.Parse(s["sunyaw"], inv), float.Parse(Str("sunpitch", "15"), inv));
                else if (Str("sun", "default") == "front") SetSun(200f + 90f * _camSteps, 38);
                else SetSun(float.NaN, float.NaN);
            }
            var glow = Str("power", "1").Split(',');
            var part = Str("abandon", "0").Split(',');
            for (int k = 0; k < Entries.Count; k++)
            {
                var b = Entries[k].Building;
                // Comma lists give one value per entry by index, and the last value repeats for
                // the rest. For example, power "1,0" with three entries gives 1, 0, 0.
                b.Powered = float.Parse(glow[Mathf.Min(k, glow.Length - 1)], inv);
                b.Abandoned = float.Parse(part[Mathf.Min(k, part.Length - 1)], inv);
                // The default 65535 sets all 16 low bits.
                b.GroupMask = int.Parse(Str("mask", "65535"), inv);
                b.Apply();
            }
            // twin takes the powered and abandoned values and needs both of them. twinmask falls
            // back to mask.
            var ghost = Str("twin", "1,0").Split(',');
            Twin.Powered = float.Parse(ghost[0], inv);
            Twin.Abandoned = float.Parse(ghost[1], inv);
            Twin.GroupMask = int.Parse(Str("twinmask", Str("mask", "65535")), inv);
            Twin.Apply();

            string rec = "";
            if (Str("recover", "0") == "1")
                rec = ", recovered in " + Recover(Current) + " steps to abandoned " + Shown.Building.Abandoned.ToString("0.###", inv);
            // The default of -1 keeps automatic selection; any other value forces that level on
            // the visible buildings.
            int lod = int.Parse(Str("lod", "-1"), inv);
            foreach (var e in Entries)
                if (e.Building.gameObject.activeSelf) e.Building.GetComponent<LODGroup>().ForceLOD(lod);
            // Runs after the shown building, its rotation and the camera steps are settled, since
            // the framing reads them.
            View(Str("view", "mid"));
            // orbit "dx,dy,dz,yaw,pitch,distance" around the shown building,
            // the offset turned with the camera steps.
            if (s.ContainsKey("orbit"))
            {
                // Replaces View's framing. Fewer than six values throw.
                var o = s["orbit"].Split(',');
                var at = Shown.Building.transform.position;
                var off = Quaternion.Euler(0, 90f * _camSteps, 0) * new Vector3(float.Parse(o[0], inv), float.Parse(o[1], inv), float.Parse(o[2], inv));
                Orbit.SnapTo(at + off, float.Parse(o[3], inv) + 90f * _camSteps, float.Parse(o[4], inv), float.Parse(o[5], inv));
            }
            // Repeated last so that the final call to BuildingLighting.Set carries the current
            // Night and group weights.
            BuildingLighting.Set(Night, _groups);
            // Reports the raw power and abandon strings rather than the parsed per-building
            // values.
            return $"{Shown.Name} yaw {_yawSteps} view {Str("view", "mid")}, night {Night}, powered {Str("power", "1")}, abandoned {Str("abandon", "0")}, groups {groupKey}{rec}, expected LOD " + ExpectedLod(Shown.Building) + $" at {Orbit.Distance.ToString("0.#", inv)} tiles";
        }

        /// A package's lighting and look settings.
        public sealed class Look
        {
            /// <summary>
            /// Null arrays and negative floats mean the package keeps its own setting.
            /// </summary>
            public float[] Groups, Transitions;
            public float Emission = -1, Normal = -1;
        }

        /// One stage slot: an instantiated prefab whose BuildingInstance drives and
        /// holds its own look, plus its abandonment toggle.
        public sealed class Entry
        {
            public string Folder, Id;
            public GameObject Model;
            public string Label;           // overrides Id as the name where set
            public bool MergeParts;
            public BuildingPackage Package;
            public BuildingInstance Building;
            public float Height;
            public int Footprint;
            public string Name => string.IsNullOrEmpty(Label) ? Id : Label;
            public Look Look = new();
            /// <summary>
            /// Recover does not use this toggle; it makes its own.
            /// </summary>
            public AbandonToggle Toggle = new();

            /// <summary>
            /// Sixteen weights, one per lighting group. Build replaces this array with Look.Groups
            /// when that is set, and Configure reads all 16 for family.
            /// </summary>
            public float[] Groups = new float[16];
        }
    }
}
