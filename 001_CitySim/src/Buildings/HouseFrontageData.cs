/*
 * Turns a frontage manifest's JSON, read through MiniJson, into one HouseFrontageData holding
 * ground patches and surface cells keyed by name, the gate with its optional cap gap, nodes the
 * core still carries, nominal texture cell sizes, and node names and pieces for each of three LOD
 * levels. Parse is the only way in: it fills a fresh instance field by field and returns it, so no
 * state is shared between calls. Keys such as cut_z, ground_patches, surface_cells, gate and lods
 * are read by indexer with no presence check, while fixed_in_core, the cap gap and the UV defaults
 * are checked before use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// The house frontage assembly, parsed from its cut manifest: ground patches
    /// with their UV mapping, surface cells, the gate, pieces per LOD and the
    /// nominal texture sizes.
    /// </summary>
    public sealed class HouseFrontageData
    {
        /// <summary>
        /// One ground patch: its authored box, heights and the linear map from plot metres to
        /// texture coordinates inside the cell it names.
        /// </summary>
        public sealed class Patch
        {
            public string Id;
            public string Cell;            // surface_cells key holding its UV window
            public Vector3 Min, Max;
            public float CutZ;
            public float TopY;
            public Vector2 UvOff;          // uv0 = off + x * perX + z * perZ
            public Vector2 UvPerX;
            public Vector2 UvPerZ;
            public bool ReplaceOnSlopes;

            /// <summary>
            /// Linear in both axes, e.g. UvOff (0.1, 0.2), UvPerX (0.05, 0), UvPerZ (0, 0.1) at x =
            /// 2, z = 3 gives (0.1 + 0.1, 0.2 + 0.3) = (0.2, 0.5).
            /// </summary>
            public Vector2 Uv(float x, float z) => UvOff + x * UvPerX + z * UvPerZ;
        }

        public sealed class Cell
        {
            public int Slot;
            public Vector2 UvMin;
            public Vector2 UvMax;
        }

        public sealed class Piece
        {
            public string Id;
            public string Mesh;
            public Vector3 Min;
            public Vector3 Max;
            public Vector3 Anchor;
            public int Triangles;
        }

        public sealed class Fixed
        {
            public string Id;
            public Vector3 Min;
            public Vector3 Max;
            public string Handling;
        }

        /// <summary>
        /// Patches and Cells are keyed by the manifest's id and surface_cells key; a repeated patch
        /// id keeps only the last one parsed.
        /// </summary>
        public readonly Dictionary<string, Patch> Patches = new Dictionary<string, Patch>();
        public readonly Dictionary<string, Cell> Cells = new Dictionary<string, Cell>();
        public readonly List<Fixed> FixedInCore = new List<Fixed>();
        /// <summary>
        /// Pieces, CoreNode, FrontageNode and DressNode are indexed by LOD level 0 to 2; a level
        /// the manifest omits leaves an empty list and null names.
        /// </summary>
        public readonly List<Piece>[] Pieces = { new List<Piece>(), new List<Piece>(), new List<Piece>() };
        public readonly string[] CoreNode = new string[3];
        public readonly string[] FrontageNode = new string[3];
        public readonly string[] DressNode = new string[3];
        public Vector2 RetainingStoneM = new Vector2(10f, 6.5f); // default, overridden by the manifest
        public Vector2 BedSoilM = new Vector2(8f, 3f);         // default, overridden by the manifest

        public float CutZ;
        public float FrontZ;
        public float BaseBottomY;
        public float LawnTopY;

        public float GateX0, GateX1, GateZ, GateHeight;
        public string GateType;
        public bool HasCapGap;
        public float CapGateX0, CapGateX1, CapY0, CapY1;

        /// <summary>
        /// Dictionary indexer, so a manifest with no patch whose id is "path" throws
        /// KeyNotFoundException here.
        /// </summary>
        public Patch Path => Patches["path"];

        /// <summary>
        /// Both helpers fall back to a zero vector when the value yields null or too few floats, so
        /// a short or missing vector does not stop the parse.
        /// </summary>
        static Vector3 V3(object o) { var f = MiniJson.Floats(o); return f == null || f.Length < 3 ? Vector3.zero : new Vector3(f[0], f[1], f[2]); }
        static Vector2 V2(object o) { var f = MiniJson.Floats(o); return f == null || f.Length < 2 ? Vector2.zero : new Vector2(f[0], f[1]); }

        public static HouseFrontageData Parse(string json)
        {
            var d = MiniJson.Obj(MiniJson.Parse(json));
            var m = new HouseFrontageData();
            m.CutZ = MiniJson.F(d["cut_z"]);
            m.FrontZ = MiniJson.F(d["front_z"]);
            m.BaseBottomY = MiniJson.F(d["base_bottom_y"]);
            m.LawnTopY = MiniJson.F(d["lawn_top_y"]);

            foreach (var g in MiniJson.Arr(d["ground_patches"]))
            {
                var p = new Patch
                {
                    Id = MiniJson.S(MiniJson.Get(g, "id")),
                    Cell = MiniJson.S(MiniJson.Get(g, "cell")),
                };
                var b = MiniJson.Arr(MiniJson.Get(g, "authored_bounds_m"));
                // authored_bounds_m is taken as [min, max]; each corner goes through V3.
                p.Min = V3(b[0]); p.Max = V3(b[1]);
                p.CutZ = MiniJson.F(MiniJson.Get(g, "cut_z"));
                p.TopY = MiniJson.F(MiniJson.Get(g, "top_y"));
                p.UvOff = V2(MiniJson.Get(g, "uv0_offset"));
                p.UvPerX = V2(MiniJson.Get(g, "uv0_per_x_m"));
                p.UvPerZ = V2(MiniJson.Get(g, "uv0_per_z_m"));
                p.ReplaceOnSlopes = MiniJson.B(MiniJson.Get(g, "replace_on_slopes"), true);
                m.Patches[p.Id] = p;
            }

            foreach (var kv in MiniJson.Obj(d["surface_cells"]))
            {
                m.Cells[kv.Key] = new Cell
                {
                    Slot = (int)MiniJson.F(MiniJson.Get(kv.Value, "slot")),
                    UvMin = V2(MiniJson.Get(kv.Value, "uv_min")),
                    UvMax = V2(MiniJson.Get(kv.Value, "uv_max")),
                };
            }

            var gate = d["gate"];
            var gx = MiniJson.Floats(MiniJson.Get(gate, "gap_x"));
            // gap_x is read with no null or length check, so it needs at least two values.
            m.GateX0 = gx[0]; m.GateX1 = gx[1];
            m.GateZ = MiniJson.F(MiniJson.Get(gate, "boundary_z"));
            m.GateHeight = MiniJson.F(MiniJson.Get(gate, "height_y"));
            m.GateType = MiniJson.S(MiniJson.Get(gate, "type"));
            var cgx = MiniJson.Floats(MiniJson.Get(gate, "cap_gap_x"));
            var cy = MiniJson.Floats(MiniJson.Get(gate, "cap_y"));
            // The cap gap counts only when both cap_gap_x and cap_y are present; otherwise
            // HasCapGap stays false and the four cap fields stay zero.
            if (cgx != null && cy != null)
            {
                m.HasCapGap = true;
                m.CapGateX0 = cgx[0]; m.CapGateX1 = cgx[1]; m.CapY0 = cy[0]; m.CapY1 = cy[1];
            }

            // Optional list of nodes the core still carries, each {id, bounds_m, handling}.
            var fixes = MiniJson.Arr(MiniJson.Get(d, "fixed_in_core"));
            if (fixes != null)
                foreach (var fx in fixes)
                {
                    // bounds_m follows the same [min, max] layout as a patch's bounds.
                    var fb = MiniJson.Arr(MiniJson.Get(fx, "bounds_m"));
                    m.FixedInCore.Add(new Fixed
                    {
                        Id = MiniJson.S(MiniJson.Get(fx, "id")),
                        Min = V3(fb[0]), Max = V3(fb[1]),
                        Handling = MiniJson.S(MiniJson.Get(fx, "handling")),
                    });
                }

            var ud = MiniJson.Get(d, "source_uv_defaults");
            var rs = MiniJson.Floats(MiniJson.Get(MiniJson.Get(ud, "retaining_stone"), "nominal_metres_per_cell"));
            // Each nominal size replaces its default only when at least two numbers are given; a
            // missing block keeps 10 x 6.5 m and 8 x 3 m.
            if (rs != null && rs.Length >= 2) m.RetainingStoneM = new Vector2(rs[0], rs[1]);
            var bs = MiniJson.Floats(MiniJson.Get(MiniJson.Get(ud, "bed_soil"), "nominal_metres_per_cell"));
            if (bs != null && bs.Length >= 2) m.BedSoilM = new Vector2(bs[0], bs[1]);

            foreach (var lod in MiniJson.Arr(d["lods"]))
            {
                int level = (int)MiniJson.F(MiniJson.Get(lod, "level"));
                // The level is truncated to int and anything outside 0 to 2 is skipped, which
                // keeps the three-slot arrays in range; a repeated level overwrites the node names
                // but appends more pieces to the same list.
                if (level < 0 || level > 2) continue;
                m.CoreNode[level] = MiniJson.S(MiniJson.Get(lod, "core"));
                m.FrontageNode[level] = MiniJson.S(MiniJson.Get(lod, "frontage"));
                m.DressNode[level] = MiniJson.S(MiniJson.Get(lod, "frontdress"));
                foreach (var pc in MiniJson.Arr(MiniJson.Get(lod, "pieces")))
                {
                    var pb = MiniJson.Arr(MiniJson.Get(pc, "bounds_m"));
                    m.Pieces[level].Add(new Piece
                    {
                        Id = MiniJson.S(MiniJson.Get(pc, "id")),
                        Mesh = MiniJson.S(MiniJson.Get(pc, "mesh")),
                        Min = V3(pb[0]), Max = V3(pb[1]),
                        Anchor = V3(MiniJson.Get(pc, "ground_anchor_m")),
                        Triangles = (int)MiniJson.F(MiniJson.Get(pc, "triangles")),
                    });
                }
            }
            return m;
        }
    }
}
