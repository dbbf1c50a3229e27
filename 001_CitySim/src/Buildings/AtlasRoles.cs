using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// The contact-exterior atlas role model, from the atlas's own declarations.
    /// The manifest names every regulated cell by its row-major index
    /// (material_notes.glass_roles / .planting_roles); the grid comes from
    /// material_notes.atlas_grid or from the layout itself. The viewer's job is
    /// to read and fail loudly when a named cell falls outside the grid, never
    /// to assume 5 x 5.
    /// </summary>
    public sealed class AtlasRoles
    {
        /// <summary>Texture roles the shader holds per group (one Vector4 each);
        /// an atlas naming more refuses to load rather than wrapping around.</summary>
        public const int MaxRoles = 4;

        public readonly int Grid;
        public readonly int[] Glass;
        public readonly int[] Planting;
        public int[] Ground;
        public Vector3 GroundScale;
        public float GroundStrength;

        private AtlasRoles(int grid, int[] glass, int[] planting)
        {
            Grid = grid;
            Glass = glass;
            Planting = planting;
        }

        /// <summary>The grid of a layout that is a full N x N atlas in role order
        /// (entry i starts inside cell i); 0 otherwise.</summary>
        public static int GridOf(string atlasLayoutJson)
        {
            // Only uv_min pairs are counted, in file order. A match's position is taken as the
            // entry's index.
            var uvMins = Regex.Matches(atlasLayoutJson ?? "",
                "\"uv_min\"\\s*:\\s*\\[\\s*(-?[0-9.eE+-]+)\\s*,\\s*(-?[0-9.eE+-]+)\\s*\\]");
            int n = uvMins.Count;
            int grid = Mathf.RoundToInt(Mathf.Sqrt(n));
            // Rounding the root and squaring back rejects counts that are not squares: 10 entries
            // give 3, and 9 differs from 10. A 1 x 1 atlas is refused too.
            if (grid < 2 || grid * grid != n) return 0;
            for (int i = 0; i < n; i++)
            {
                // Invariant culture keeps the decimal point independent of the machine's locale.
                float u = float.Parse(uvMins[i].Groups[1].Value, CultureInfo.InvariantCulture);
                float v = float.Parse(uvMins[i].Groups[2].Value, CultureInfo.InvariantCulture);
                // u picks the column and v the row, row-major. In a 3 x 3 atlas, uv_min [0.4, 0.7]
                // gives 1 + 3 * 2 = 7, so it must be entry 7.
                if (Mathf.FloorToInt(u * grid) + grid * Mathf.FloorToInt(v * grid) != i) return 0;
            }
            return grid;
        }

        /// <summary>The declared grid when the layout holds at most that many cells,
        /// each entry starting inside its own cell; 0 otherwise. Without a declared
        /// grid, the layout's own full N x N grid.</summary>
        public static int GridOf(string atlasLayoutJson, int declared)
        {
            // A declared grid of 0 or less falls back to the full-square check.
            if (declared <= 0) return GridOf(atlasLayoutJson);
            var uvMins = Regex.Matches(atlasLayoutJson ?? "",
                "\"uv_min\"\\s*:\\s*\\[\\s*(-?[0-9.eE+-]+)\\s*,\\s*(-?[0-9.eE+-]+)\\s*\\]");
            int n = uvMins.Count;
            // A declared grid may be partly filled: a 5 x 5 declaration accepts 1 to 25 entries,
            // each still starting inside its own cell. An empty layout is refused.
            if (declared < 2 || n < 1 || n > declared * declared) return 0;
            for (int i = 0; i < n; i++)
            {
                float u = float.Parse(uvMins[i].Groups[1].Value, CultureInfo.InvariantCulture);
                float v = float.Parse(uvMins[i].Groups[2].Value, CultureInfo.InvariantCulture);
                if (Mathf.FloorToInt(u * declared) + declared * Mathf.FloorToInt(v * declared) != i) return 0;
            }
            return declared;
        }

        [Serializable] public sealed class Notes { public int[] glass_roles; public int[] planting_roles; public int[] atlas_grid; }
        [Serializable] public sealed class Wrap { public Notes material_notes; }

        /// <summary>Parse the manifest's own declarations; null when the manifest
        /// does not declare frontage roles or does not fit the atlas.</summary>
        public static AtlasRoles Parse(string manifestJson, string atlasLayoutJson) { string problem; return Parse(manifestJson, atlasLayoutJson, out problem); }

        public static AtlasRoles Parse(string manifestJson, string atlasLayoutJson, out string problem)
        {
            problem = null;
            Wrap w;
            // A manifest JsonUtility cannot parse returns null with no problem, just like one that
            // declares no roles.
            try { w = JsonUtility.FromJson<Wrap>(manifestJson); }
            catch (Exception) { return null; }
            // No glass roles means the manifest does not use this model: null, with problem left
            // null.
            if (w == null || w.material_notes == null || w.material_notes.glass_roles == null
                || w.material_notes.glass_roles.Length == 0) return null;
            int declaredGrid = 0;
            if (w.material_notes.atlas_grid != null)
            {
                var ag = w.material_notes.atlas_grid;
                if (ag.Length != 2 || ag[0] != ag[1] || ag[0] < 2) { problem = "material_notes.atlas_grid must be [N, N] with N of at least 2, the manifest has " + (ag.Length != 2 ? ag.Length.ToString() + " numbers" : "[" + ag[0] + ", " + ag[1] + "]"); return null; }
                declaredGrid = ag[0];
            }
            // The grid must be settled before the roles can be range-checked against it.
            int grid = GridOf(atlasLayoutJson, declaredGrid);
            if (grid == 0) { problem = declaredGrid > 0 ? "the manifest declares a " + declaredGrid + " x " + declaredGrid + " atlas but textures/atlas-layout.json does not hold in the order of that grid (entry i must start inside cell i, at most " + (declaredGrid * declaredGrid) + " entries)" : "the manifest names glass roles but textures/atlas-layout.json is not a full N x N atlas in role order and the manifest declares no material_notes.atlas_grid, so the grid size is unknown (no 5 x 5 default is assumed)"; return null; }
            int[] glass = w.material_notes.glass_roles;
            // Planting roles are optional; absent means none.
            int[] planting = w.material_notes.planting_roles ?? new int[0];
            // Counts are checked before ranges, since the shader packs each set into one Vector4.
            if (glass.Length > MaxRoles || planting.Length > MaxRoles)
            {
                problem = "the manifest lists more than " + MaxRoles + " glass or planting roles; the shader holds " + MaxRoles;
                return null;
            }
            int cells = grid * grid;
            // Roles are row-major cell indices, valid from 0 to grid * grid - 1, so a 4 x 4 atlas
            // accepts 0..15.
            foreach (int r in glass)
                if (r < 0 || r >= cells) { problem = "glass role " + r + " is outside the " + grid + " x " + grid + " atlas"; return null; }
            foreach (int r in planting)
                if (r < 0 || r >= cells) { problem = "planting role " + r + " is outside the " + grid + " x " + grid + " atlas"; return null; }
            return new AtlasRoles(grid, glass, planting);
        }

        /// <summary>The role names atlas-layout.json carries for the ground route,
        /// in shader order.</summary>
        public static readonly string[] GroundEntryNames = { "paving", "asphalt", "soil", "gravel" };

        /// <summary>The parameters file's own declarations of the role sets, for
        /// the cross-check against the manifest and the layout file; a
        /// disagreement with the atlas refuses.</summary>
        [Serializable] public sealed class ParameterDeclarations {
            public int[] atlas_grid;
            public int[] glass_roles;
            public int[] planting_roles;
            public int[] ground_roles;
        }

        /// <summary>Ground scale/strength: no defaults in code, NaN strength = absent.</summary>
        [Serializable] public sealed class GroundParameters {
            public float[] ground_scale;                 // [x, y, z]
            public float ground_strength = float.NaN;
        }
        [Serializable] public sealed class GroundNotes { public int[] ground_roles; }
        [Serializable] public sealed class GroundWrap { public GroundNotes material_notes; }

        /// <summary>Cross-check the parameters file's atlas_grid, glass_roles,
        /// planting_roles and ground_roles against the atlas, the manifest's roles
        /// and the ground route's roles. Absent declarations are not checked;
        /// present ones that differ are a mismatch, never a silent pick.</summary>
        public List<string> CheckDeclarations(string manifestJson, string parametersJson, int[] groundRoles) {
            var problems = new List<string>();
            ParameterDeclarations d = null;
            // An unreadable parameters file yields no problems; only declarations that were read
            // can disagree.
            try { d = JsonUtility.FromJson<ParameterDeclarations>(parametersJson ?? ""); } catch (Exception) { }
            if (d == null) return problems;
            // atlas_grid must be exactly [Grid, Grid], and any other length counts as a mismatch.
            if (d.atlas_grid != null && (d.atlas_grid.Length != 2 || d.atlas_grid[0] != Grid || d.atlas_grid[1] != Grid))
                problems.Add("abandoned-parameters.json declares atlas_grid [" + string.Join(", ", Array.ConvertAll(d.atlas_grid, (int x) => x.ToString())) + "] but the atlas is " + Grid + " x " + Grid);
            if (d.glass_roles != null && !SameSet(d.glass_roles, Glass)) problems.Add("abandoned-parameters.json glass_roles differ from the manifest's");
            if (d.planting_roles != null && !SameSet(d.planting_roles, Planting)) problems.Add("abandoned-parameters.json planting_roles differ from the manifest's");
            // ground_roles is only compared when the caller passes the ground route's roles.
            if (d.ground_roles != null && groundRoles != null && !SameSet(d.ground_roles, groundRoles)) problems.Add("abandoned-parameters.json ground_roles differ from the roles the ground route uses");
            return problems;
        }

        /// <summary>
        /// Compares sorted copies, so order is ignored but duplicates count. [3, 1] matches [1, 3],
        /// but [1, 1, 3] does not match [1, 3]. The inputs are left unsorted.
        /// </summary>
        private static bool SameSet(int[] a, int[] b) { var A = new List<int>(a); var B = new List<int>(b); A.Sort(); B.Sort(); if (A.Count != B.Count) return false; for (int i = 0; i < A.Count; i++) if (A[i] != B[i]) return false; return true; }

        /// <summary>True when the parameters file asks for the ground route (either
        /// ground_scale or ground_strength present); the caller then fails for anything
        /// missing or malformed (no default substituted).</summary>
        public static bool AsksForGround(string parametersJson)
        {
            try
            {
                var p = JsonUtility.FromJson<GroundParameters>(parametersJson ?? "");
                // Strength counts only when it is not NaN, its initializer, so any number the file
                // gives, 0 included, asks for the route.
                return p != null && ((p.ground_scale != null && p.ground_scale.Length != 0)
                    || !float.IsNaN(p.ground_strength));
            }
            catch (Exception) { return false; }
        }

        /// <summary>Every entry key in textures/atlas-layout.json, in file order.</summary>
        public static List<string> EntryNames(string atlasLayoutJson)
        {
            var names = new List<string>();
            // Only keys whose object opens with "uv_min" match. When every entry opens that way,
            // index i here is the entry GridOf checked against cell i.
            foreach (Match m in Regex.Matches(atlasLayoutJson ?? "", "\"([^\"]+)\"\\s*:\\s*\\{\\s*\"uv_min\""))
                names.Add(m.Groups[1].Value);
            return names;
        }

        /// <summary>Read the ground route's declarations: the roles from the
        /// manifest's material_notes.ground_roles, or else the layout's entries
        /// named paving, asphalt, soil and gravel; scale and strength from the
        /// parameters file. Returns the problems found; the route is set only
        /// when there are none.</summary>
        public List<string> ReadGround(string manifestJson, string atlasLayoutJson, string parametersJson)
        {
            var problems = new List<string>();
            // Cleared first so a failed read leaves ApplyTo without the ground route.
            Ground = null;
            GroundParameters p = null;
            try { p = JsonUtility.FromJson<GroundParameters>(parametersJson ?? ""); }
            catch (Exception) { }
            bool hasScale = p != null && p.ground_scale != null && p.ground_scale.Length != 0;
            bool hasStrength = p != null && !float.IsNaN(p.ground_strength);
            GroundWrap mw = null;
            int[] gr = null;
            // A manifest that cannot be read counts as declaring no ground roles.
            try { mw = JsonUtility.FromJson<GroundWrap>(manifestJson ?? ""); if (mw != null && mw.material_notes != null) gr = mw.material_notes.ground_roles; }
            catch (Exception) { }
            bool wireFrom = (gr != null && gr.Length != 0);
            // When nothing asks for the route, there are no problems and no ground route.
            if (!hasScale && !hasStrength && !wireFrom) return problems;
            // All problems are collected rather than stopping at the first, so one read reports
            // every missing piece.
            if (!hasScale) problems.Add("the ground route is asked for but abandoned-parameters.json has no \"ground_scale\" (no default is used)");
            else if (p.ground_scale.Length != 3) problems.Add("\"ground_scale\" must have 3 numbers, it has " + p.ground_scale.Length);
            if (!hasStrength) problems.Add("the ground route is asked for but abandoned-parameters.json has no \"ground_strength\" (no default is used)");
            var ground = new List<int>();
            // Manifest roles take precedence; the layout's names are only the fallback.
            if (wireFrom) { ground.AddRange(gr); }
            else
            {
                var entries = EntryNames(atlasLayoutJson);
                // Names missing from the layout are skipped, and found ones keep GroundEntryNames
                // order. With no asphalt entry the route holds paving, soil, gravel.
                foreach (var nm in GroundEntryNames) { int i = entries.IndexOf(nm); if (i >= 0) ground.Add(i); }
            }
            if (ground.Count == 0) problems.Add("the ground route is asked for but no ground roles are declared (material_notes.ground_roles) or named in atlas-layout.json (paving, asphalt, soil, gravel)");
            if (ground.Count > MaxRoles) problems.Add("the ground route lists " + ground.Count + " roles; the shader holds " + MaxRoles);
            // Ground roles are cell indices too, in the same 0 to Grid * Grid - 1 range as glass
            // and planting.
            foreach (int r in ground) if (r < 0 || r >= Grid * Grid) problems.Add("ground role " + r + " is outside the " + Grid + " x " + Grid + " atlas");
            // Past here, scale has exactly 3 numbers and strength is present, which the next lines
            // rely on.
            if (problems.Count > 0) return problems;
            Ground = ground.ToArray();
            GroundScale = new Vector3(p.ground_scale[0], p.ground_scale[1], p.ground_scale[2]);
            GroundStrength = p.ground_strength;
            return problems;
        }

        /// <summary>Give a material the contact-exterior keywords, the roles and
        /// the ground route, whatever grid size the atlas has.</summary>
        public void ApplyTo(Material m)
        {
            if (Ground != null)
            {
                m.EnableKeyword("_GROUND_ROLES");
                m.SetVector("_GroundRoles", Pad(Ground));
                m.SetVector("_GroundParams", new Vector4(GroundScale.x, GroundScale.y, GroundScale.z, GroundStrength));
            }
            m.EnableKeyword("_ATLAS_ROLES");
            // x carries the grid so the shader can address cells at any atlas size; y carries the
            // glass role count.
            m.SetVector("_AtlasRoles", new Vector4(Grid, Glass.Length, 0f, 0f));
            m.SetVector("_GlassRoles", Pad(Glass));
            m.SetVector("_PlantRoles", Pad(Planting));
        }

        private static Vector4 Pad(int[] roles)
        {
            // Unused slots hold -1, which is never a valid cell index. Roles past MaxRoles are
            // dropped, though Parse and ReadGround already refuse such lists.
            float[] v = { -1f, -1f, -1f, -1f };
            for (int i = 0; i < roles.Length && i < MaxRoles; i++) v[i] = roles[i];
            return new Vector4(v[0], v[1], v[2], v[3]);
        }
    }
}
