/*
 * Builds and drives a lit review scene with three buildings, one per wealth tier, taken from the
 * house (L1), commercial or default L4 residential family, where every lighting input can be
 * overridden. Build must run first: it records the sun and RenderSettings values that SetNight and
 * SetMoonlight later blend from or scale, then loads and spawns the packages and fills the 16
 * group weights. Configure applies a string-keyed settings dictionary in a fixed order: selection
 * and rotation, group weights, night, normals, sun, shader, power and abandonment, LOD, then
 * camera view. It returns a one-line summary. Update handles keyboard shortcuts and advances
 * abandonment toggles each frame, and OnGUI reports the shown building's state and its expected
 * LOD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CitySim.Buildings
{
    // Lit review scene: one accepted L4 building per wealth tier, with every
    // lighting input a debug override (sun, night, power, abandonment, window
    // mask, LOD).
    public sealed class ResidentialProofScene : MonoBehaviour
    {
        /// <summary>
        /// Folders, Ids and Wealth are parallel arrays indexed by tier 0..2, so index 1 is always
        /// the medium building. FamilyFolders and FamilyIds pick which pair Build loads.
        /// </summary>
        public static readonly string[] Folders =
        {
            "ResidentialConcreteSlabR4", "ResidentialBrickApartmentsR4", "ResidentialStoneTerracesR4",
        };
        public static readonly string[] Ids =
        {
            "residential_concrete_slab_r4", "residential_brick_apartments_r4", "residential_stone_terraces_r4",
        };
        /// <summary>
        /// Configure also matches the "only" setting against this array with Array.IndexOf, and any
        /// value not found falls back to index 1.
        /// </summary>
        public static readonly string[] Wealth = { "low", "medium", "high" };
        // House proof: one L1 house per wealth.
        public static readonly string[] HouseFolders =
        {
            "ResidentialR1/output/low", "ResidentialR1/output/medium", "ResidentialR1/output/high",
        };

        // Frontage-first L1 pipeline.
        public static readonly string[] HouseFrontageFolders =
        {
            "ResidentialR1/frontage/low", "ResidentialR1/frontage/medium", "ResidentialR1/frontage/high",
        };
        /// <summary>
        /// Matches HouseFolders index by index, so tier w loads HouseFolders[w] with HouseIds[w].
        /// </summary>
        public static readonly string[] HouseIds =
        {
            "residential_render_bungalow_r1", "residential_brick_family_r1", "residential_stone_house_r1",
        };
        // Commercial proof: one building per wealth tier.
        public static readonly string[] CommercialFolders =
        {
            "CommercialRibbonSlabL1", "CommercialBrickTerracesM4", "CommercialStoneTowerA",
        };
        /// <summary>
        /// Matches CommercialFolders index by index, in the same low, medium, high order.
        /// </summary>
        public static readonly string[] CommercialIds =
        {
            "commercial_ribbon_slab_l1", "commercial_brick_terraces_m4", "commercial_stone_tower_a",
        };
        /// <summary>
        /// Build applies this to each house material only when Houses is set.
        /// </summary>
        public const float HouseNormalStrength = 0.45f;
        /// <summary>
        /// Used as the emission value for commercial materials, and in Recover and Update it is
        /// also passed to AbandonToggle.Step for every family.
        /// </summary>
        public const float CommercialEmissionStrength = 2.5f;

        /// <summary>
        /// Only house placement reads this: houses sit at x = Pitch * w, giving 0, 2 and 4.
        /// </summary>
        private float Pitch { get { return Houses ? 2f : 4f; } }
        /// <summary>
        /// Houses is checked before Commercial, so with both flags set the house family wins, and
        /// with neither set the L4 arrays are used.
        /// </summary>
        private string[] FamilyFolders { get { return Houses ? HouseFolders : Commercial ? CommercialFolders : Folders; } }
        private string[] FamilyIds { get { return Houses ? HouseIds : Commercial ? CommercialIds : Ids; } }
        private string FamilyName { get { return Houses ? "L1" : Commercial ? "commercial L4" : "L4"; } }
        /// <summary>
        /// Both flags must be set before Build, which reads them to choose folders, LOD
        /// transitions, positions and emission.
        /// </summary>
        public bool Houses;
        public bool Commercial;
        /// <summary>
        /// Emission strength for the non-commercial families, the houses and the L4 residential
        /// buildings.
        /// </summary>
        public const float AcceptedEmissionStrength = 2.1f;
        /// <summary>
        /// Fixed at three slots indexed by wealth tier and filled by Build. Every later method
        /// assumes all three are present.
        /// </summary>
        public readonly BuildingPackage[] Packages = new BuildingPackage[3];
        public readonly BuildingInstance[] Buildings = new BuildingInstance[3];
        /// <summary>
        /// A second instance of the medium package that reuses Buildings[1]'s seed. It stays hidden
        /// except in the "pair" selection.
        /// </summary>
        public BuildingInstance Twin;
        // Scale references: plots, 1.8 m figure, 16 m post, 1 m tile marker.
        private GameObject _markers;
        /// <summary>
        /// Number of quarter turns applied to the selected building's rotation.
        /// </summary>
        private int _yawSteps;
        /// <summary>
        /// Quarter turns applied to camera and default sun yaw. It equals _yawSteps unless
        /// fixedcam=1 pins it to 0, which keeps the camera still while the building turns.
        /// </summary>
        private int _camSteps;
        public OrbitCamera Orbit;
        public Light Sun;
        public float Night;
        /// <summary>
        /// Index 0..2 of the building that View, Shown, OnGUI and the key handlers act on.
        /// </summary>
        public int Current;

        /// <summary>
        /// Build fills _cam and the fields that follow from the scene's starting lighting, so
        /// SetNight at 0 and SetSun(NaN) can restore that baseline.
        /// </summary>
        private Camera _cam;
        private Color _sunDay;
        private Color _ambientSky;
        private Color _ambientEq;
        private Color _ambientGround;
        private Color _fogDay;
        private float _sunIntensity;
        private Quaternion _sunRot;
        private LightShadows _sunShadows;
        /// <summary>
        /// One toggle per tier, pressed by B for the current tier and stepped each frame in Update
        /// while active.
        /// </summary>
        private readonly AbandonToggle[] _toggles = { new AbandonToggle(), new AbandonToggle(), new AbandonToggle() };
        /// <summary>
        /// Filled lazily by SetNormalMaps with each material's own normal map, so turning normals
        /// off and back on restores the original texture.
        /// </summary>
        private readonly Texture[] _normals = new Texture[3];
        private Texture _flatNormal;
        /// <summary>
        /// The 16 lighting group weights pushed to BuildingLighting.Set from Build, SetNight and
        /// every Update.
        /// </summary>
        private readonly float[] _groups = new float[16];
        private string _status = "";

        /// <summary>
        /// Default weights for the L4 family and for groups=accepted in Configure.
        /// </summary>
        public static readonly float[] AcceptedGroups =
        {
            0f, 1f, 0.65f, 0f, 0.8f, 0f, 1f, 0f, 0.5f, 0f, 0.9f, 0.3f, 0f, 1f, 0f, 0.65f,
        };

        /// <summary>
        /// Records the sun and ambient state before changing anything, so later night and moon
        /// blends start from the scene's original lighting.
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

            // The ground is centred under the row. Houses at x 0, 2 and 4 centre on 2. The other
            // families at x 1.5, 5.5 and 9.5 (z 1.5) centre on 5.5. Scaling the 10-unit primitive
            // plane by 40 makes it 400 units across.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.transform.SetParent(transform, false);
            ground.transform.position = new Vector3(Houses ? 2f : 5.5f, 0f, Houses ? 0f : 1.5f);
            ground.transform.localScale = new Vector3(40f, 1f, 40f);
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.color = new Color(0.36f, 0.40f, 0.34f);
            mat.SetFloat("_Smoothness", 0.1f);
            ground.GetComponent<MeshRenderer>().sharedMaterial = mat;

            for (var w = 0; w < 3; w++)
            {
                // Tiers are set up in order 0..2, so Packages[1] exists before the twin is spawned
                // from it below.
                Packages[w] = BuildingPackage.Load(FamilyFolders[w], FamilyIds[w]);
                // Clone gives each package its own copy of the family's provisional LOD
                // transitions, so editing one package's array leaves the shared static array and
                // the other packages untouched.
                Packages[w].LodTransitions = (float[])(Houses ? BuildingPackage.HouseProvisionalTransitions : Commercial ? BuildingPackage.CommercialProvisionalTransitions : BuildingPackage.ResidentialProvisionalTransitions).Clone();
                Packages[w].Material.SetFloat("_EmissionStrength", Commercial ? CommercialEmissionStrength : AcceptedEmissionStrength);
                if (Houses) Packages[w].Material.SetFloat("_NormalStrength", HouseNormalStrength);
                // Non-house buildings go at x = 1.5 + 4w, which is 1.5, 5.5 and 9.5, each at the
                // centre of its 3-unit plot drawn by BuildScaleMarkers.
                Buildings[w] = Packages[w].Spawn(transform,
                    Houses ? new Vector3(Pitch * w, 0f, 0f) : new Vector3(1.5f + 4f * w, 0f, 1.5f),
                    0, Wealth[w] + " " + FamilyIds[w], null, false);
                // The third value is the seed: Twin copies it through Seed, and Configure passes
                // Seed back in the same slot. For non-houses it is 11.3 + 7.1w, giving 11.3, 18.4
                // and 25.5. Houses use 0.
                Buildings[w].Set(1f, 0f, Houses ? 0f : 11.3f + 7.1f * w);
            }
            // The twin takes the high tier's slot (x 9.5, or 2 * Pitch = 4 for houses). Configure
            // shows it only in pair mode, where the high building is hidden.
            Twin = Packages[1].Spawn(transform, Houses ? new Vector3(2f * Pitch, 0f, 0f) : new Vector3(9.5f, 0f, 1.5f), 0, "medium twin", null, false);
            Twin.Set(1f, 0f, Buildings[1].Seed);
            Twin.gameObject.SetActive(false);
            // Markers exist only for the commercial family, and they start hidden.
            if (Commercial) BuildScaleMarkers();

            // Sets the same default weights that Configure chooses when no "groups" key is given:
            // all ones for houses, the preview set for commercial, and AcceptedGroups otherwise.
            for (var g = 0; g < 16; g++)
            {
                _groups[g] = Houses ? 1f : Commercial ? BuildingLighting.PreviewGroups[g] : AcceptedGroups[g];
            }
            BuildingLighting.Set(0f, _groups);

            // Orbit limits wide enough for the far views, whose distances reach 300.
            orbit.Bounds = new Vector2(200f, 200f);
            orbit.MinBounds = new Vector2(-200f, -200f);
            orbit.MinDistance = 1f;
            orbit.MaxDistance = 900f;
            View("front");
            // The key help printed by OnGUI on its first line.
            _status = (Commercial ? "" : "residential ") + FamilyName + " proof: 1 front, 2 mid, 3 far, 4 all, Tab building, N night, P power, B abandon/recover, [ ] sun, L LODs";
        }

        /// <summary>
        /// Markers are parented under one hidden object. Each has its collider removed and shadow
        /// casting off, so it neither catches raycasts nor darkens the buildings under review.
        /// </summary>
        private void BuildScaleMarkers()
        {
            Material M(Color col)
            {
                var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                m.color = col;
                m.SetFloat("_Smoothness", 0.1f);
                return m;
            }
            // Box parents to _markers, so it must only be called after _markers is assigned below.
            void Box(string name, Vector3 centre, Vector3 size, Material mat)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                g.name = name;
                g.transform.SetParent(_markers.transform, false);
                g.transform.position = centre;
                g.transform.localScale = size;
                UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
                var mr = g.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            _markers = new GameObject("Scale markers");
            _markers.transform.SetParent(transform, false);
            // Plot edges for each tier, a 1 m tile marker, a 1.8 m figure and
            // a 16 m post.
            var white = M(new Color(1f, 1f, 1f));
            var marker = M(new Color(0.2f, 0.5f, 0.9f));
            var person = M(new Color(0.95f, 0.5f, 0.1f));
            var post = M(new Color(0.85f, 0.15f, 0.12f));
            // Plot w spans x 4w..4w+3 and z 0..3. For w = 1 that is x 4..7, centred on the
            // building at x 5.5. Edge strips are 3.02 long so the corners overlap.
            for (var w = 0; w < 3; w++)
            {
                var x0 = 4f * w;
                var x1 = 4f * w + 3f;
                var z0 = 0f;
                var z1 = 3f;
                Box("plot " + w + " south", new Vector3((x0 + x1) / 2f, 0.045f, z0), new Vector3(3.02f, 0.004f, 0.02f), white);
                Box("plot " + w + " north", new Vector3((x0 + x1) / 2f, 0.045f, z1), new Vector3(3.02f, 0.004f, 0.02f), white);
                Box("plot " + w + " west", new Vector3(x0, 0.045f, (z0 + z1) / 2f), new Vector3(0.02f, 0.004f, 3.02f), white);
                Box("plot " + w + " east", new Vector3(x1, 0.045f, (z0 + z1) / 2f), new Vector3(0.02f, 0.004f, 3.02f), white);
            }
            // A one-unit square placed just past the last plot, which ends at x 11.
            Box("one tile", new Vector3(13.5f, 0.01f, 1.5f), new Vector3(1f, 0.02f, 1f), marker);
            var fig = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            fig.name = "1.8 m figure";
            fig.transform.SetParent(_markers.transform, false);
            UnityEngine.Object.DestroyImmediate(fig.GetComponent<Collider>());
            // The primitive capsule is 2 tall and 1 wide, so this scale makes it 0.1125 tall and
            // 0.035 wide.
            fig.transform.localScale = new Vector3(0.035f, 0.05625f, 0.035f);
            fig.transform.position = new Vector3(5.85f, 0.068250f, 3.45f);
            var frd = fig.GetComponent<MeshRenderer>();
            frd.sharedMaterial = person;
            frd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // A 1-unit cube scaled to height 1 and centred at y 0.5, so its base rests on the
            // ground.
            Box("16 m post", new Vector3(4.2f, 0.5f, 3.2f), new Vector3(0.04f, 1f, 0.04f), post);
            // Stays hidden until Configure sees markers=1.
            _markers.SetActive(false);
        }

        /// <summary>
        /// Tracks Current, so Tab in Update changes which building P, B and OnGUI act on.
        /// </summary>
        public BuildingInstance Shown { get { return Buildings[Current]; } }

        /// <summary>
        /// The target centres on the current building. y0 turns framings by the same quarter turns
        /// as _camSteps, so "front" keeps facing the rotated facade. An unknown view name leaves
        /// the camera unchanged.
        /// </summary>
        public void View(string v)
        {
            var c = Buildings[Current].transform.position;
            var y0 = 90f * _camSteps;
            if (Houses) { HouseView(v, c, y0); return; }
            if (Commercial) { CommercialView(v, c, y0); return; }
            // The medium twin is shown in the pair view only.
            switch (v)
            {
                // Frames the medium building at x 5.5 and the twin at x 9.5 around their midpoint,
                // x 7.5.
                case "pair": Orbit.SnapTo(new Vector3(7.5f, 1.6f, 1.5f), 195f, 14f, 22f); break;
                case "front": Orbit.SnapTo(c + new Vector3(0f, 1.0f, 1.0f), 196f, 6f, 6.5f); break;
                // The offset is rotated by y0 before being added, so for _camSteps 1 the camera
                // target and yaw both swing 90 degrees with the building.
                case "light": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 1.3f, 1.0f), 180f + y0, 4f, 5f); break;
                case "boards": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.30f, 1.6f), 192f + y0, 4f, 2.4f); break;
                case "mid": Orbit.SnapTo(c + new Vector3(0f, 2.2f, 0f), 212f, 18f, 30f); break;
                case "lod1": Orbit.SnapTo(c + new Vector3(0f, 2.2f, 0f), 212f, 22f, 70f); break;
                case "far": Orbit.SnapTo(c + new Vector3(0f, 2.2f, 0f), 215f, 32f, 160f); break;
                case "all": Orbit.SnapTo(new Vector3(5.5f, 2f, 1.5f), 205f, 22f, 34f); break;
                case "garden": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.35f, 1.2f), 200f + y0, 14f, 3.6f); break;
                // The four door views orbit the same roof point from four sides, each offset by
                // y0.
                case "door": Orbit.SnapTo(RoofDoor(c), 90f + y0, 16f, 0.7f); break;
                case "door2": Orbit.SnapTo(RoofDoor(c), 270f + y0, 16f, 0.7f); break;
                case "door3": Orbit.SnapTo(RoofDoor(c), 0f + y0, 12f, 0.7f); break;
                case "door4": Orbit.SnapTo(RoofDoor(c), 180f + y0, 12f, 0.7f); break;
            }
        }

        /// <summary>
        /// Same view names as the L4 switch, with higher targets and longer distances for the
        /// taller commercial buildings, plus extra views for the markers.
        /// </summary>
        private void CommercialView(string v, Vector3 c, float y0)
        {
            switch (v)
            {
                case "pair": Orbit.SnapTo(new Vector3(7.5f, 3.9f, 1.5f), 195f, 14f, 40f); break;
                case "front": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.9f, 1.0f), 196f + y0, 8f, 11f); break;
                case "door": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.25f, 1.25f), 200f + y0, 8f, 4f); break;
                case "boards": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.3f, 1.3f), 192f + y0, 4f, 4f); break;
                case "garden": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.3f, 1.2f), 200f + y0, 14f, 5.5f); break;
                case "mid": Orbit.SnapTo(c + new Vector3(0f, 3.9f, 0f), 212f, 18f, 20f); break;
                case "lod1": Orbit.SnapTo(c + new Vector3(0f, 3.9f, 0f), 212f, 22f, 110f); break;
                case "far": Orbit.SnapTo(c + new Vector3(0f, 3.9f, 0f), 215f, 30f, 300f); break;
                case "all": Orbit.SnapTo(new Vector3(5.5f, 3.9f, 1.5f), 205f, 20f, 32f); break;
                // The "ref" views look from yaw 145 + y0, the opposite quarter from the usual
                // front framing.
                case "allref": Orbit.SnapTo(new Vector3(5.5f, 3.6f, 1.5f), 145f + y0, 30f, 34f); break;
                case "crown": Orbit.SnapTo(c + new Vector3(0f, 7.2f, 0f), 210f, 24f, 9f); break;
                case "ref": Orbit.SnapTo(c + new Vector3(0f, 3.6f, 0f), 145f + y0, 30f, 22f); break;
                // Aims at the figure and post near x 5.85 to 4.2 and z 3.2 to 3.45.
                case "scale": Orbit.SnapTo(new Vector3(6.2f, 0.45f, 3.2f), 205f, 14f, 8f); break;
                // A pitch of 89 looks almost straight down on the plots.
                case "plan": Orbit.SnapTo(new Vector3(5.5f, 0f, 1.5f), 180f, 89f, 24f); break;
                case "street": Orbit.SnapTo(c + new Vector3(0f, 2.5f, 1.5f), 190f + y0, 2f, 8f); break;
            }
        }

        /// <summary>
        /// House framings use much shorter distances and lower targets, matching the 2-unit house
        /// spacing.
        /// </summary>
        private void HouseView(string v, Vector3 c, float y0)
        {
            switch (v)
            {
                // Centres on x 3, between the medium house at 2 and the twin at 4.
                case "pair": Orbit.SnapTo(new Vector3(3f, 0.25f, 0f), 196f, 16f, 4.4f); break;
                case "front": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.18f, 0.2f), 198f + y0, 10f, 1.9f); break;
                case "light": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.2f, 0.2f), 180f + y0, 4f, 1.6f); break;
                case "boards": Orbit.SnapTo(c + Quaternion.Euler(0f, y0, 0f) * new Vector3(0f, 0.12f, 0.3f), 190f + y0, 6f, 1.15f); break;
                case "turn": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 215f, 24f, 2.6f); break;
                case "roof": Orbit.SnapTo(c + new Vector3(0f, 0.25f, 0f), 200f, 55f, 2.4f); break;
                case "mid": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 212f, 22f, 12f); break;
                case "lod1": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 212f, 26f, 30f); break;
                case "far": Orbit.SnapTo(c + new Vector3(0f, 0.2f, 0f), 215f, 32f, 120f); break;
                case "all": Orbit.SnapTo(new Vector3(2f, 0.25f, 0f), 200f, 20f, 6.2f); break;
                case "ref": Orbit.SnapTo(c + new Vector3(0f, 0.15f, 0f), 145f + y0, 30f, 2.1f); break;
            }
        }

        // The shown building's roof door point.
        private Vector3 RoofDoor(Vector3 unused) { return Buildings[Current].transform.TransformPoint(new Vector3(0.2525f, 3.278125f, 0.1875f)); }

        /// <summary>
        /// A NaN yaw restores the rotation recorded in Build and ignores pitch. Otherwise the sun
        /// is set absolutely, with no roll.
        /// </summary>
        public void SetSun(float yaw, float pitch)
        {
            if (float.IsNaN(yaw)) { Sun.transform.rotation = _sunRot; return; }
            Sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>
        /// Night is clamped to 0..1. At 0 each value returns to the baseline captured in Build, and
        /// at 1 it reaches the fixed night colour. For example, 0.5 puts sun intensity halfway
        /// between the captured value and 0.08. The new night value and current weights are then
        /// pushed to BuildingLighting.
        /// </summary>
        public void SetNight(float night)
        {
            Night = Mathf.Clamp01(night);
            Sun.intensity = Mathf.Lerp(_sunIntensity, 0.08f, Night);
            Sun.color = Color.Lerp(_sunDay, new Color(0.55f, 0.65f, 1f), Night);
            RenderSettings.ambientSkyColor = Color.Lerp(_ambientSky, new Color(0.08f, 0.10f, 0.18f), Night);
            RenderSettings.ambientEquatorColor = Color.Lerp(_ambientEq, new Color(0.06f, 0.07f, 0.10f), Night);
            RenderSettings.ambientGroundColor = Color.Lerp(_ambientGround, new Color(0.03f, 0.03f, 0.03f), Night);
            RenderSettings.fogColor = Color.Lerp(_fogDay, new Color(0.05f, 0.07f, 0.12f), Night);
            if (RenderSettings.skybox != null) RenderSettings.skybox.SetFloat("_Exposure", Mathf.Lerp(1.1f, 0.08f, Night));
            BuildingLighting.Set(Night, _groups);
        }

        /// <summary>
        /// Applies fixed moonlight values rather than blending. It changes neither Night nor
        /// BuildingLighting, and it switches shadows off, which Configure restores before its next
        /// use.
        /// </summary>
        public void SetMoonlight(float yaw, float pitch)
        {
            Sun.color = new Color(0.76f, 0.86f, 1f);
            Sun.intensity = 1.25f;
            Sun.shadows = LightShadows.None;
            Sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            // Scales the captured day ambient per channel, tinting it toward blue. Ground ambient
            // is left at the day value.
            var cool = new Color(0.8f, 0.9f, 1.1f);
            RenderSettings.ambientSkyColor = _ambientSky * cool;
            RenderSettings.ambientEquatorColor = _ambientEq * cool;
            RenderSettings.ambientGroundColor = _ambientGround;
            RenderSettings.fogColor = _fogDay * new Color(0.45f, 0.5f, 0.7f);
            if (RenderSettings.skybox != null) RenderSettings.skybox.SetFloat("_Exposure", 0.85f);
        }

        /// <summary>
        /// The fallback is a 4x4 linear texture of (0.5, 0.5, 1), the tangent-space normal that
        /// points straight out. It is built once on first use.
        /// </summary>
        public void SetNormalMaps(bool on)
        {
            if (_flatNormal == null)
            {
                var f = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
                var p = new Color[16];
                for (var i = 0; i < 16; i++) p[i] = new Color(0.5f, 0.5f, 1f, 1f);
                f.SetPixels(p);
                f.Apply();
                _flatNormal = f;
            }
            for (var w = 0; w < 3; w++)
            {
                // The original texture is cached before the first replacement, even if that first
                // call turns normals off.
                if (_normals[w] == null) _normals[w] = Packages[w].Material.GetTexture("_NormalMap");
                Packages[w].Material.SetTexture("_NormalMap", on ? _normals[w] : _flatNormal);
            }
        }

        // Runs a building's full recovery from abandoned 1 at 60 steps a
        // second; returns the step count.
        public int Recover(int i)
        {
            // Forces full abandonment, then drives a fresh toggle rather than the tier's own, so
            // the B-key state in Update is untouched. The step cap bounds the loop if the toggle
            // never goes inactive.
            var b = Buildings[i];
            b.Abandoned = 1f;
            b.Apply();
            var t = new AbandonToggle();
            t.Press(b.Abandoned);
            var steps = 0;
            while (t.Active && steps < 100000)
            {
                b.Abandoned = t.Step(b.Abandoned, 1f / 60f, CommercialEmissionStrength);
                b.Apply();
                steps++;
            }
            return steps;
        }

        /// <summary>
        /// Needs Build to have run. Missing keys take the defaults given to Get. Numbers parse with
        /// the invariant culture, and malformed numbers throw from Parse.
        /// </summary>
        public string Configure(Dictionary<string, string> s)
        {
            string Get(string k, string d) { string v; return s.TryGetValue(k, out v) ? v : d; }
            var ic = CultureInfo.InvariantCulture;
            var only = Get("only", "medium");
            // "all", "pair" and unknown names are not tiers, so IndexOf returns -1 and the medium
            // building becomes Current.
            Current = Array.IndexOf(Wealth, only);
            if (Current < 0) Current = 1;
            _yawSteps = int.Parse(Get("yaw", "0"), ic);
            // With fixedcam=1 the building turns by _yawSteps but views and the default sun
            // direction stay at yaw 0.
            _camSteps = Get("fixedcam", "0") == "1" ? 0 : _yawSteps;
            Twin.gameObject.SetActive(only == "pair");
            for (var i = 0; i < 3; i++)
            {
                // The base yaw is 180. With yaw=1, the current building, or all three under
                // only=all, turns to 270, while the others stay at 180.
                Buildings[i].transform.rotation = Quaternion.Euler(0f, 180f + 90f * (i == Current || only == "all" ? _yawSteps : 0), 0f);
                // "all" shows three buildings, "pair" shows the medium one with the twin, and any
                // other value shows Current only.
                Buildings[i].gameObject.SetActive(only == "all" || i == Current || (only == "pair" && i == 1));
                Buildings[i].Set(1f, 0f, s.ContainsKey("seed") ? float.Parse(s["seed"], ic) : Buildings[i].Seed);
                // ForceLOD(-1) returns visible buildings to automatic LOD selection before the
                // "lod" key is applied near the end.
                if (Buildings[i].gameObject.activeSelf) Buildings[i].GetComponent<LODGroup>().ForceLOD(-1);
            }

            // Named sets fill all 16 weights. "gN" isolates one group: "g3" sets weight 3 to 1 and
            // the rest to 0. Any other string gives all zeros.
            var groups = Get("groups", Commercial ? "preview" : "accepted");
            // Houses default to all ones unless "groups" is given explicitly.
            if (Houses && !s.ContainsKey("groups")) groups = "ones";
            for (var g = 0; g < 16; g++)
            {
                _groups[g] = groups == "accepted" ? AcceptedGroups[g]
                    : groups == "preview" ? BuildingLighting.PreviewGroups[g]
                    : groups == "ones" ? 1f
                    : groups == ("g" + g) ? 1f : 0f;
            }
            // Runs after the weights are filled, so BuildingLighting receives the new groups
            // together with the new night value.
            SetNight(float.Parse(Get("night", "0"), ic));
            SetNormalMaps(Get("normals", "1") == "1");
            // Restores the captured shadow mode first, because an earlier moonlight call may have
            // turned shadows off.
            Sun.shadows = _sunShadows;
            // The default moon yaw follows the camera. With _camSteps 1 it is 200 + 90 = 290.
            if (Get("moon", "0") == "1") SetMoonlight(float.Parse(Get("sunyaw", (200f + 90f * _camSteps).ToString(ic)), ic), float.Parse(Get("sunpitch", "40"), ic));

            // Only the commercial family has markers, so the null check skips this step for the
            // others.
            if (_markers != null) _markers.SetActive(Get("markers", "0") == "1");
            var shader = Get("shader", "CitySim/Building");
            var compiled = Shader.Find(shader);
            // An unknown shader name only logs a warning and leaves the materials as they are.
            if (compiled == null) Debug.LogWarning("shader " + shader + " not found, keeping CitySim/Building");
            else foreach (var package in Packages)
            {
                // After each swap, the pane and plant data are written back onto the material.
                if (package.Material.shader == compiled) continue;
                package.Material.shader = compiled;
                if (package.Panes != null) package.Panes.ApplyTo(package.Material);
                if (package.Plants != null) package.Plants.ApplyTo(package.Material);
            }
            // A global shader float, so it reaches every material that reads it.
            Shader.SetGlobalFloat("_CitySimBuildingDebug", float.Parse(Get("debug", "0"), ic));
            // Plant count is set to 0 when plants=0 or when the package has no plants.
            for (var i = 0; i < 3; i++) Packages[i].Material.SetFloat("_PlantCount", Get("plants", "1") == "1" && Packages[i].Plants != null ? Packages[i].Plants.Count : 0);

            // Moonlight has already set the sun's rotation, so the sun direction is chosen here
            // only when moon is off.
            if (Get("moon", "0") != "1")
            {
                if (s.ContainsKey("sunyaw")) SetSun(float.Parse(Get("sunyaw", "0"), ic), float.Parse(Get("sunpitch", "15"), ic));
                else if (Get("sun", "default") == "front") SetSun(200f + 90f * _camSteps, 38f);
                else SetSun(float.NaN, float.NaN);
            }

            // Comma lists with one value per tier. A shorter list repeats its last value:
            // power=1,0 gives low 1, medium 0 and high 0.
            var power = Get("power", "1").Split(',');
            var abandon = Get("abandon", "0").Split(',');
            for (var i = 0; i < 3; i++)
            {
                var b = Buildings[i];
                b.Powered = float.Parse(power[Mathf.Min(i, power.Length - 1)], ic);
                b.Abandoned = float.Parse(abandon[Mathf.Min(i, abandon.Length - 1)], ic);
                // The default 65535 sets all 16 group bits.
                b.GroupMask = int.Parse(Get("mask", "65535"), ic);
                b.Apply();
            }
            // The twin takes "powered,abandoned" and needs both entries. twinmask falls back to
            // mask, then to all bits.
            var twin = Get("twin", "1,0").Split(',');
            Twin.Powered = float.Parse(twin[0], ic);
            Twin.Abandoned = float.Parse(twin[1], ic);
            Twin.GroupMask = int.Parse(Get("twinmask", Get("mask", "65535")), ic);
            Twin.Apply();
            var recoverNote = "";
            // Recovery runs after abandonment is applied, so the current building ends at whatever
            // value the toggle reaches, which the note reports.
            if (Get("recover", "0") == "1")
            {
                var steps = Recover(Current);
                recoverNote = ", recovered in " + steps + " steps to abandoned " + Buildings[Current].Abandoned.ToString("0.###", ic);
            }

            // Forcing runs after the visibility changes above, so only shown buildings are
            // affected. The default -1 keeps automatic selection.
            var lod = int.Parse(Get("lod", "-1"), ic);
            foreach (var b in Buildings) if (b.gameObject.activeSelf) b.GetComponent<LODGroup>().ForceLOD(lod);
            // Set last so the camera frames the current building after its rotation and the
            // _camSteps update.
            View(Get("view", "front"));
            return (Commercial ? "" : "residential ") + FamilyName + " " + only + " yaw " + _yawSteps + " view " + Get("view", "front")
                + ", night " + Night + ", powered " + Get("power", "1") + ", abandoned " + Get("abandon", "0")
                + ", groups " + groups + recoverNote + ", expected LOD " + ExpectedLod(Buildings[Current]) + " at " + Orbit.Distance.ToString("0.#", ic) + " tiles";
        }

        /// <summary>
        /// Mirrors the LODGroup screen metric: half the scaled size over d times tan(fov/2), times
        /// lodBias. It returns the first LOD whose threshold is met, or -1 if none is. For example,
        /// size 4, scale 1, distance 20 and fov 60 give 2 / (20 * 0.577), about 0.173.
        /// </summary>
        public int ExpectedLod(BuildingInstance b)
        {
            var group = b.GetComponent<LODGroup>();
            var size = group.size * Mathf.Max(Mathf.Abs(b.transform.lossyScale.x), Mathf.Abs(b.transform.lossyScale.y), Mathf.Abs(b.transform.lossyScale.z));
            var centre = b.transform.TransformPoint(group.localReferencePoint);
            var d = Vector3.Distance(_cam.transform.position, centre);
            var rel = size * 0.5f / (d * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * QualitySettings.lodBias;
            var lods = group.GetLODs();
            for (var i = 0; i < lods.Length; i++) if (rel >= lods[i].screenRelativeTransitionHeight) return i;
            return -1;
        }

        /// <summary>
        /// Keys act on Current. Tab cycles 0, 1, 2, 0 and switches to the mid view. N flips Night
        /// across the 0.5 midpoint. P inverts Powered.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Alpha1)) View("front");
            if (Input.GetKeyDown(KeyCode.Alpha2)) View("mid");
            if (Input.GetKeyDown(KeyCode.Alpha3)) View("far");
            if (Input.GetKeyDown(KeyCode.Alpha4)) View("all");
            if (Input.GetKeyDown(KeyCode.Tab)) { Current = (Current + 1) % 3; View("mid"); }
            if (Input.GetKeyDown(KeyCode.N)) SetNight(Night > 0.5f ? 0f : 1f);
            if (Input.GetKeyDown(KeyCode.P)) { Shown.Powered = 1f - Shown.Powered; Shown.Apply(); }
            // Only starts the tier's toggle. The loop below advances every active toggle by frame
            // time until it reports inactive.
            if (Input.GetKeyDown(KeyCode.B)) _toggles[Current].Press(Shown.Abandoned);
            // Pre-multiplying turns the sun about the world vertical at 60 degrees per second,
            // whatever its current pitch.
            if (Input.GetKey(KeyCode.LeftBracket)) Sun.transform.rotation = Quaternion.Euler(0, -60f * Time.deltaTime, 0) * Sun.transform.rotation;
            if (Input.GetKey(KeyCode.RightBracket)) Sun.transform.rotation = Quaternion.Euler(0, 60f * Time.deltaTime, 0) * Sun.transform.rotation;
            for (var w = 0; w < 3; w++)
            {
                if (!_toggles[w].Active) continue;
                Buildings[w].Abandoned = _toggles[w].Step(Buildings[w].Abandoned, Time.deltaTime, CommercialEmissionStrength);
                Buildings[w].Apply();
            }
            if (Input.GetKeyDown(KeyCode.L))
            {
                for (var w = 0; w < 3; w++) Debug.Log("Residential " + Wealth[w] + ": expected LOD " + ExpectedLod(Buildings[w]) + " at camera distance " + Orbit.Distance.ToString("0.0"));
            }
            // Pushed every frame, so changes to Night or _groups take effect without a further
            // call.
            BuildingLighting.Set(Night, _groups);
        }

        /// <summary>
        /// The style is rebuilt on each call, and the expected LOD is recomputed from the live
        /// camera on every draw.
        /// </summary>
        private void OnGUI()
        {
            var style = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            UiTheme.SetAll(style, Color.white);
            GUI.Label(new Rect(14, 80, 1400, 24), _status, style);
            var b = Shown;
            GUI.Label(new Rect(14, 100, 1400, 24), Wealth[Current] + ": powered " + b.Powered + ", abandoned " + b.Abandoned.ToString("0.00") + ", night " + Night.ToString("0.00") + ", expected LOD " + ExpectedLod(b), style);
        }
    }
}
