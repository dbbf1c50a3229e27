using System;
using UnityEngine;

namespace CitySim.Buildings
{
    /// Pane grid read from pane-grid.json: up to MaxBlocks blocks, each stepped
    /// over its floors with its own bay count per side (N, E, S, W).
    public sealed class PaneGrid
    {
        /// <summary>
        /// Must match the array length the shader holds; a grid with more blocks throws.
        /// </summary>
        public const int MaxBlocks = 5;
        public readonly int Count;
        public readonly float BoardHeight, BoardThreshold;
        public readonly string AssetId;

        public readonly Vector4[] A = new Vector4[MaxBlocks]; // centre.xy,width,depth
        public readonly Vector4[] B = new Vector4[MaxBlocks]; // bottom,height,floors,interval
        public readonly Vector4[] C = new Vector4[MaxBlocks]; // bays per side N,E,S,W
        public readonly Vector4[] D = new Vector4[MaxBlocks]; // margin

        /// Null when the json holds no blocks.
        public static PaneGrid Parse(string json)
        {
            var f = JsonUtility.FromJson<File>(json);
            if (f == null || f.blocks == null || f.blocks.Length == 0) return null;
            return new PaneGrid(f);
        }

        PaneGrid(File f)
        {
            AssetId = f.asset_id;
            // A missing field reads as 0, so zero or negative values fall back to 8 and 0.26.
            BoardHeight = f.board_height_m > 0 ? f.board_height_m : 8f;
            BoardThreshold = f.board_selection_threshold > 0 ? f.board_selection_threshold : 0.26f;
            // Too many blocks throw rather than being cut down to MaxBlocks.
            if (f.blocks.Length > MaxBlocks)
                throw new Exception($"pane-grid.json has {f.blocks.Length} blocks; the shader holds {MaxBlocks}");
            Count = f.blocks.Length;
            for (int b = 0; b < Count; b++)
            {
                var k = f.blocks[b];
                // centre_xy_m and width_depth_m each need two values.
                A[b] = new Vector4(k.centre_xy_m[0], k.centre_xy_m[1], k.width_depth_m[0], k.width_depth_m[1]);
                B[b] = new Vector4(k.bottom_m, k.height_m, k.floors, k.floor_height_m);
                // bays_by_side wins. bays_xy mirrors onto opposite sides, so [3,2] becomes N 3, E
                // 2, S 3, W 2.
                if (k.bays_by_side != null && k.bays_by_side.Length == 4)
                    C[b] = new Vector4(k.bays_by_side[0], k.bays_by_side[1], k.bays_by_side[2], k.bays_by_side[3]);
                else if (k.bays_xy != null && k.bays_xy.Length == 2)
                    C[b] = new Vector4(k.bays_xy[0], k.bays_xy[1], k.bays_xy[0], k.bays_xy[1]);
                else throw new Exception($"pane-grid.json block {b} has neither bays_by_side nor bays_xy");
                D[b] = new Vector4(k.margin_m, 0, 0, 0);
            }
        }

        public void ApplyTo(Material m)
        {
            m.SetFloat("_PaneBlockCount", Count);
            m.SetVectorArray("_PaneBlockA", A);
            m.SetVectorArray("_PaneBlockB", B);
            m.SetVectorArray("_PaneBlockC", C);
            m.SetVectorArray("_PaneBlockD", D);
            m.SetFloat("_BoardHeight", BoardHeight);
            m.SetFloat("_BoardThreshold", BoardThreshold);
        }

        /// Which side a scene normal faces: 0 and 2 along y, 1 and 3 along x,
        /// ties going to the y axis.
        public static int SideOf(Vector3 normalSrc)
        {
            // Ties go to the y axis: side 0 faces -y, 2 faces +y, 1 faces +x and 3 faces -x.
            if (Mathf.Abs(normalSrc.x) <= Mathf.Abs(normalSrc.y))
                return normalSrc.y < 0 ? 0 : 2;
            return normalSrc.x > 0 ? 1 : 3;
        }

        /// Block, storey row and bay of a scene position; block -1 on a miss.
        public void Cell(Vector3 src, int side, out int block, out int row, out int bay)
        {
            // Row and bay keep these defaults on a miss; of the blocks that
            // contain the position, the one whose face is nearest wins.
            block = -1; row = Mathf.FloorToInt(src.z / 3.2f); bay = 0;
            // Any containing block beats this starting value; after that, the nearer face wins.
            float best = 1e9f;
            for (int b = 0; b < Count; b++)
            {
                var xz = new Vector2(src.x - A[b].x, src.y - A[b].y); // scene x/y, not game x/z
                var half = new Vector2(A[b].z, A[b].w) * .5f;
                float off = side == 0 ? Mathf.Abs(xz.y + half.y)
                    : side == 2 ? Mathf.Abs(xz.y - half.y)
                    : side == 1 ? Mathf.Abs(xz.x - half.x) : Mathf.Abs(xz.x + half.x);
                // Bay 0 starts at -x on side 0, +x on side 2, -y on side 1 and +y on side 3.
                float along = side == 0 ? xz.x + half.x
                    : side == 2 ? half.x - xz.x
                    : side == 1 ? xz.y + half.y : half.y - xz.y;
                float len = side == 0 || side == 2 ? A[b].z : A[b].w;
                // At least one bay avoids dividing by zero. A length of 10, margin 1 and 4 bays
                // give a pitch of 2.
                float bays = Mathf.Max(1f, C[b][side]), m = D[b].x;
                float pitch = (len - 2 * m) / bays;
                float alongSrc = src.z;
                // Allows 5 cm of slack at the block's bottom and top and half a unit along the
                // face. The distance off the face is not limited here; it only has to beat the
                // best so far.
                if (alongSrc >= B[b].x - .05f && alongSrc < B[b].x + B[b].y + .05f
                    && along > -.5f && along < len + .5f && off < best)
                {
                    best = off; block = b;
                    // The clamp keeps hits in the margins or the slack within bays 0 to bays - 1.
                    bay = (int)Mathf.Clamp(Mathf.Floor((along - m) / pitch), 0, bays - 1);
                    // The .1 floor keeps a zero floor height from dividing by zero.
                    row = Mathf.FloorToInt((alongSrc - B[b].x) / Mathf.Max(B[b].w, .1f));
                }
            }
        }

        [Serializable] sealed class Block
        {
            public float[] centre_xy_m, width_depth_m;
            public float bottom_m, height_m, floor_height_m, margin_m;
            public int floors;
            public int[] bays_by_side, bays_xy;
        }
        [Serializable] sealed class File
        {
            public string asset_id; public Block[] blocks;
            public float board_height_m, board_selection_threshold;
        }
    }
}
