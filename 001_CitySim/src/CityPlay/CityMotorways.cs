/*
 * Builds and draws motorway geometry for the city map, one 32-by-32-tile chunk at a time.
 * Begin(cx, cy) picks or creates the chunk's Cell, clears five shared vertex buffers (surface,
 * markings, furniture, light pools, sign text) and floods deck heights; Tile(x, y) then adds each
 * Highway or OnRamp tile; End() uploads the buffers into the cell's meshes. Highway tiles are
 * grouped into 2-by-2 blocks whose arm mask and ramp contacts select per-quadrant shapes, and
 * lamps, gantries and signs are placed in block space and emitted only by the tile whose quadrant
 * holds them. Deck tiles (Highway variant 1) take their heights from a distance flood outward from
 * land highway. Salt hashes a chunk's motorway tiles so a caller can tell when it needs
 * rebuilding, and Draw shows or hides each cell's parts by camera distance every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using CS = CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    public sealed class CityMotorways : MonoBehaviour
    {
        private const float LampKind = 7f;        // kind 7 = lamp bulb, shared with streets
        private const float PoolKind = 8f;        // kind 8 = light pool
        /// <summary>
        /// Draw measures distance from a cell's centre minus 24, so furniture and light pools
        /// disappear once that reduced distance reaches 170 and markings once it reaches 230.
        /// </summary>
        public const float FurnitureRange = 170f; // barriers, lamps and signs
        public const float DetailRange = 230f;    // markings
        /// <summary>
        /// Read only in Init, where it sets the starting value of On; SetOn changes visibility at
        /// runtime.
        /// </summary>
        public static bool Disabled;

        private CityGame _g;
        private CityRenderer _r;
        private CS.CityMap _m;
        /// <summary>
        /// _size is the map side in tiles; _n = _size / 32 is the number of chunks per side, and a
        /// chunk's index in _cells is cy * _n + cx.
        /// </summary>
        private int _size, _n;
        private Material _surf, _detail, _pool, _text;
        /// <summary>
        /// Filled lazily by Begin; a null slot means that chunk has never been emitted while On.
        /// </summary>
        private Cell[] _cells;
        /// <summary>
        /// The cell being emitted between Begin and End; while it is null, Tile and End do nothing.
        /// </summary>
        private Cell _cur;
        /// <summary>
        /// A Cell with no meshes or objects, used only as a marker in _cur so EndPreview can tell a
        /// preview is in progress.
        /// </summary>
        private Cell _previewCell;
        /// <summary>
        /// One set of buffers is shared by all cells: _bs surface, _bd markings, _bf furniture, _bp
        /// light pools, _bt sign text. Their contents are valid only from Begin (which clears them)
        /// to End (which uploads them), so emission of two chunks must not interleave.
        /// </summary>
        private Buf _bs = new Buf(), _bd = new Buf(), _bf = new Buf(), _bp = new Buf(), _bt = new Buf();
        /// <summary>
        /// Reused by Flood as its breadth-first queue, so it never allocates per chunk.
        /// </summary>
        private readonly Queue<int> _q = new Queue<int>();

        // ---------------------------------------------------------------------------------------
        // Geometry assembly: flat-shaded indexed meshes in world space
        // ---------------------------------------------------------------------------------------
        static Piece PieceOf(int mask)
        {
            // Arms counts the set bits of the N=1, E=2, S=4, W=8 mask. A two-arm piece is a bend
            // unless it is a straight through N-S (5) or E-W (10); three or four arms make a
            // junction.
            var p = new Piece { Mask = mask };
            for (int a = 0; a < 4; a++) if ((mask & (1 << a)) != 0) p.Arms++;
            p.Bend = p.Arms == 2 && mask != 5 && mask != 10;
            p.Junction = p.Arms >= 3;
            if (p.Bend)
            {
                // Bk is the number of rotation steps that turn the N+E bend (mask 3) into this
                // mask, as MotorwayShape.RotMask computes them; Lights uses it to rotate the lamp
                // position.
                p.Bk = 0;
                while (p.Bk < 4 && MotorwayShape.RotMask(3, p.Bk) != mask) p.Bk++;
            }
            // True for a single N or S arm, or for the straight N-S mask 5; an E-W straight, bends
            // and junctions all give false.
            p.Vertical = p.Arms == 1 ? (mask & 5) != 0 : (p.Arms == 2 && mask == 5);
            return p;
        }

        static int ArmCount(int mask)
        {
            // Same count of set bits as PieceOf; Gantry uses it on neighbouring blocks to spot
            // junctions (3 or more arms).
            int a = 0;
            for (int k = 0; k < 4; k++) if ((mask & (1 << k)) != 0) a++;
            return a;
        }

        // Furniture surface height at a world point: the deck surface when the point is over a
        // deck tile, else the ground plus the verge height.
        private float FurnY(float wx, float wz)
        {
            // Deck height wins wherever DeckSurfaceY finds a deck tile under the point.
            if (DeckSurfaceY(wx, wz, out float dy)) return dy;
            // World x maps to tile column floor(wx - X0) and world z to tile row floor(Z1 - wz),
            // since rows grow toward -z; both are clamped so a point just off the map uses the
            // edge tile. With X0 = -100, wx = -97.3 gives column 2.
            int x = Mathf.Clamp(Mathf.FloorToInt(wx - _g.X0), 0, _size - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt(_g.Z1 - wz), 0, _size - 1);
            return SurfY(GroundCorners(x, y), x, y, wx, wz, _g) + MotorwayDims.HVerge;
        }

        // Block-plane direction to world: block +y is world -z.
        static Vector3 Dir3(Vector2 block) { return new Vector3(block.x, 0, -block.y); }

        // Flat-shaded quad with one kind for all four verts.
        static void FaceK(Buf b, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color32 col, float kind)
        {
            // Each quad gets four fresh vertices instead of sharing them with neighbours, so every
            // face keeps its own colour and the mesh reads as flat-shaded. The two triangles are
            // (p0, p1, p2) and (p0, p2, p3).
            int a = b.Vert(p0, col, kind, 0), c = b.Vert(p1, col, kind, 0),
                d = b.Vert(p2, col, kind, 0), e = b.Vert(p3, col, kind, 0);
            b.Tri(a, c, d); b.Tri(a, d, e);
        }

        // Oriented box from a centre and three half-extent vectors.
        static void OBox(Buf b, Vector3 c, Vector3 ex, Vector3 ey, Vector3 ez, Color32 body, Color32 under, float underKind)
        {
            // Corner i takes the sign of ex from bit 0, ey from bit 1 and ez from bit 2, so v[0]
            // is c - ex - ey - ez and v[7] is c + ex + ey + ez.
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = c + ex * ((i & 1) == 0 ? -1 : 1) + ey * ((i & 2) == 0 ? -1 : 1) + ez * ((i & 4) == 0 ? -1 : 1);
            // Top face keeps the body colour; the four sides get fixed darkening factors from 0.6
            // to 0.9 to fake directional light. The underside alone takes a separate colour and
            // kind, which is how lamp heads show a lit lens below.
            FaceK(b, v[2], v[3], v[7], v[6], Shade(body, 1.0f), 0);        // +ey top
            FaceK(b, v[0], v[1], v[5], v[4], under, underKind);            // -ey underside
            FaceK(b, v[1], v[3], v[7], v[5], Shade(body, 0.8f), 0);        // +ex
            FaceK(b, v[0], v[2], v[6], v[4], Shade(body, 0.7f), 0);        // -ex
            FaceK(b, v[4], v[5], v[7], v[6], Shade(body, 0.9f), 0);        // +ez
            FaceK(b, v[0], v[1], v[3], v[2], Shade(body, 0.6f), 0);        // -ez
        }

        // Four-sided frustum (prism when r0 == r1) standing on baseP.
        static void Taper(Buf b, Vector3 baseP, float r0, float r1, float h, Color32 col)
        {
            // u and w are unit diagonals in the ground plane. u + w is (0, 0, 1.414), so scaled by
            // r * 0.7071 it puts a corner at distance r on +z; the other corners land on +x, -z
            // and -x, making the base and top diamonds.
            var u = new Vector3(0.7071f, 0, 0.7071f);
            var w = new Vector3(-0.7071f, 0, 0.7071f);
            var top = baseP + Vector3.up * h;
            var pb = new[]
            {
                baseP + (u + w) * r0 * 0.7071f, baseP + (u - w) * r0 * 0.7071f,
                baseP + (-u - w) * r0 * 0.7071f, baseP + (-u + w) * r0 * 0.7071f
            };
            var pt = new[]
            {
                top + (u + w) * r1 * 0.7071f, top + (u - w) * r1 * 0.7071f,
                top + (-u - w) * r1 * 0.7071f, top + (-u + w) * r1 * 0.7071f
            };
            for (int i = 0; i < 4; i++)
            {
                // Face i joins corner i to the next one, wrapping 3 back to 0.
                int j = (i + 1) & 3;
                // Side shading steps 0.7, 0.85, 1.0, 1.15; Shade caps each channel at 255, so the
                // last face is slightly brighter than the base colour. No top or bottom cap is
                // drawn.
                float sh = 0.7f + 0.15f * i;
                FaceK(b, pb[i], pb[j], pt[j], pt[i], Shade(col, sh), 0);
            }
        }

        // Light-pool colour: the offset from the pool centre packed into red and green.
        static Color32 PoolCol(float dx, float dz)
        {
            // An offset of -1..1 maps to 0..255, so the centre (0, 0) encodes as about 128 in both
            // red and green; values beyond ±1 are clamped.
            return new Color32((byte)Mathf.Clamp(Mathf.RoundToInt((dx * 0.5f + 0.5f) * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt((dz * 0.5f + 0.5f) * 255f), 0, 255), 0, 255);
        }

        // Ground pool: an eight-sector two-ring fan centred at (cx, cz), radius R*1.12, lifted a
        // hair off the surface.
        private void Pool(float cx, float cz, float R)
        {
            // The fan reaches 1.12 R, while the colour offsets are divided by 1.2 R, so even the
            // outer ring encodes an offset below 1 (1.12 / 1.2, about 0.93).
            float r = R * 1.12f;
            // Every vertex is placed with FurnY plus 0.008, so the pool drapes over sloping ground
            // and deck surfaces instead of cutting through them.
            int ctr = _bp.Vert(new Vector3(cx, FurnY(cx, cz) + 0.008f, cz), PoolCol(0, 0), PoolKind, 0);
            const int n = 8;
            var ra = new int[n];
            var rb = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Spokes are offset by half a sector (22.5 degrees) from the axes; ring a sits at
                // half the radius, ring b at the full radius.
                float ang = (i + 0.5f) * Mathf.PI * 2 / n;
                float dx = Mathf.Cos(ang), dz = Mathf.Sin(ang);
                float x0 = cx + dx * r * 0.5f, z0 = cz + dz * r * 0.5f;
                float x1 = cx + dx * r, z1 = cz + dz * r;
                ra[i] = _bp.Vert(new Vector3(x0, FurnY(x0, z0) + 0.008f, z0),
                    PoolCol(dx * r * 0.5f / R / 1.2f, dz * r * 0.5f / R / 1.2f), PoolKind, 0);
                rb[i] = _bp.Vert(new Vector3(x1, FurnY(x1, z1) + 0.008f, z1),
                    PoolCol(dx * r / R / 1.2f, dz * r / R / 1.2f), PoolKind, 0);
            }
            for (int i = 0; i < n; i++)
            {
                // Per sector, one centre-to-inner-ring triangle and two triangles between the
                // rings: 24 triangles over 17 vertices in total.
                int j = (i + 1) % n;
                _bp.Tri(ctr, ra[i], ra[j]);
                _bp.Tri(ra[i], rb[i], rb[j]);
                _bp.Tri(ra[i], rb[j], ra[j]);
            }
        }

        // Street furniture: lights, gantries and ramp signs.
        private void Furniture(int bx, int by, int x, int y, int q, bool deck)
        {
            // Lights go on every piece; gantries only on straights (two arms, not a bend); ramp
            // signs on straights and on pieces with fewer than two arms. Passing q through lets
            // each item be emitted once, by the tile whose quadrant contains it, instead of once
            // per tile of the block.
            var pc = PieceOf(BlockMask(bx, by));
            Lights(bx, by, q, pc);
            if (!pc.Bend && !pc.Junction && pc.Arms == 2) Gantry(bx, by, q, pc);
            if (!pc.Bend && !pc.Junction && pc.Arms <= 2) RampSigns(bx, by, q, pc);
        }

        private void Lights(int bx, int by, int q, Piece pc)
        {
            // A junction gets one mast at the block centre, emitted by whichever quadrant
            // MotorwayShape.Quad assigns to the origin.
            if (pc.Junction)
            {
                if (MotorwayShape.Quad(Vector2.zero) == q) Mast(bx, by, Vector2.zero);
                return;
            }
            if (pc.Bend)
            {
                // Positions here are block-local, with ±1 at the block edges. Before rotation the
                // lamp sits at (1, -1) plus the unit vector at 135 degrees, i.e. about (0.293,
                // -0.293); both point and direction are then rotated by Bk.
                var armBlock = MotorwayShape.Rot(new Vector2(1, -1), pc.Bk);
                // The lamp sits off the bend corner along the apex bisector.
                float bisA = Mathf.PI * 3 / 4;
                var outDir = MotorwayShape.Rot(new Vector2(Mathf.Cos(bisA), Mathf.Sin(bisA)), pc.Bk);
                var pos = armBlock + outDir;
                if (MotorwayShape.Quad(pos) == q) Column(bx, by, pos, outDir);
                return;
            }
            // The number of columns along a straight is round(2 / LightSpacing), at least 1; the
            // spacing is floored at 0.05, so there are never more than 40. LightSpacing 1 gives
            // columns at t = -0.5 and 0.5; 0.5 gives -0.75, -0.25, 0.25 and 0.75.
            int halves = Mathf.Max(1, Mathf.RoundToInt(2f / Mathf.Max(0.05f, MotorwayDims.LightSpacing)));
            for (int i = 0; i < halves; i++)
            {
                float t = -1f + (i + 0.5f) * 2f / halves;
                // Columns stand on the block's centre line, with their arms pointing across the
                // road: along x on a vertical road, along y otherwise.
                var pos = pc.Vertical ? new Vector2(0, t) : new Vector2(t, 0);
                if (MotorwayShape.Quad(pos) == q)
                    Column(bx, by, pos, pc.Vertical ? Vector2.right : Vector2.up);
            }
        }

        // Lamp column: tapered shaft with two arms, each ending in a lamp head over a light pool.
        private void Column(int bx, int by, Vector2 pos, Vector2 armBlock)
        {
            // The column stands on FurnY at its foot; both arms leave the same top in opposite
            // directions (s = -1 and +1).
            var pw = Wp(bx, by, pos);
            pw.y = FurnY(pw.x, pw.z);
            var ext = Dir3(armBlock).normalized;
            float h = MotorwayDims.ColumnH;
            Taper(_bf, pw, MotorwayDims.ColBase, MotorwayDims.ColTop, h, ColumnC);
            var top = pw + Vector3.up * h;
            // Half-thickness of the arm bar, in world units.
            float bar = 0.0042f;
            for (int s = -1; s <= 1; s += 2)
            {
                var d3 = ext * s;
                var side = new Vector3(-d3.z, 0, d3.x);
                var end = top + d3 * MotorwayDims.ArmLen + Vector3.up * MotorwayDims.ArmRise;
                // The box centre is midway between top and end, with ex half that span, so the bar
                // runs exactly from the shaft top to the raised arm end.
                OBox(_bf, (top + end) * 0.5f, (end - top) * 0.5f, Vector3.up * bar, side * bar, ColumnC, ColumnC, 0);
                // The head continues past the arm end by HeadLen and is dropped 0.004 below it.
                // Its underside uses GlassC with LampKind, and one pool is laid on the surface
                // under each head.
                var hc = end + d3 * (MotorwayDims.HeadLen * 0.5f) - Vector3.up * 0.004f;
                OBox(_bf, hc, d3 * (MotorwayDims.HeadLen * 0.5f), Vector3.up * 0.0055f,
                    side * (MotorwayDims.HeadW * 0.5f), HeadC, GlassC, LampKind);
                Pool(hc.x, hc.z, MotorwayDims.PoolR);
            }
        }

        // Central mast light: one tall mast and a ring of bracket arms/heads.
        private void Mast(int bx, int by, Vector2 pos)
        {
            var pw = Wp(bx, by, pos);
            pw.y = FurnY(pw.x, pw.z);
            float h = MotorwayDims.MastH;
            // The mast shaft is 1.5 times a column's base width and 1.1 times its top width.
            Taper(_bf, pw, MotorwayDims.ColBase * 1.5f, MotorwayDims.ColTop * 1.1f, h, ColumnC);
            var top = pw + Vector3.up * h;
            // At least three spokes, evenly spaced around the mast, starting along +x.
            int spokes = Mathf.Max(3, MotorwayDims.MastHeads);
            for (int i = 0; i < spokes; i++)
            {
                float ang = i * Mathf.PI * 2 / spokes;
                var d = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                var side = new Vector3(-d.z, 0, d.x);
                // Each bracket is centred at 0.6 of MastRing with half-length 0.4 of it, so it
                // spans from 0.2 to 1.0 of the ring radius; the head sits at the ring radius. One
                // larger pool (MastPoolR) is centred on the mast foot instead of one per head.
                OBox(_bf, top + d * (MotorwayDims.MastRing * 0.6f) - Vector3.up * 0.004f,
                    d * (MotorwayDims.MastRing * 0.4f), Vector3.up * 0.0035f, side * 0.01f, ColumnC, ColumnC, 0);
                var head = top + d * MotorwayDims.MastRing - Vector3.up * 0.01f;
                OBox(_bf, head, d * 0.02f, Vector3.up * 0.005f, side * 0.014f, HeadC, GlassC, LampKind);
            }
            Pool(pw.x, pw.z, MotorwayDims.MastPoolR);
        }

        // ---------------------------------------------------------------------------------------
        // Signs: deterministic destination choice from (bx, by, salt) and boards with stroke
        // lettering in SignWhite.
        // ---------------------------------------------------------------------------------------
        private static uint Hash3(int a, int b, int c)
        {
            // Multiplies each input by its own constant, XORs the products and then applies two
            // xor-shift rounds with one multiply. The int products wrap on overflow in C#'s
            // default unchecked context before the cast. The same (a, b, c) always gives the same
            // value, so sign text stays stable across rebuilds.
            uint h = (uint)(a * 73856093 ^ b * 19349663 ^ c * 83492791);
            h = (h ^ (h >> 13)) * 1540483477u;
            return h ^ (h >> 15);
        }

        private static string Dest(int a, int b, int c)
        {
            // With no destinations configured, every board reads "CITY CENTRE". Otherwise the hash
            // modulo the list length picks an entry, uppercased because the stroke font defines
            // only capitals, digits, '/' and '-'.
            var list = MotorwayDims.Destinations;
            if (list.Length == 0) return "CITY CENTRE";
            return list[(int)(Hash3(a, b, c) % (uint)list.Length)].ToUpperInvariant();
        }

        // One flat board: backing box, blue field, white border strips, one or two lines of
        // lettering and an optional arrow. normal faces the travel direction.
        private void Board(Vector3 centre, Vector3 normal, float w, float h,
            string line1, string line2, bool arrow)
        {
            var b = _bf;
            // right = up × (-normal). For a normal of +z this gives -x, which is the viewer's
            // right when looking at the board from the side the normal points to.
            var right = Vector3.Cross(Vector3.up, -normal).normalized;
            // The backing slab is 0.007 thick, centred on centre. The blue field sits at 0.0037 in
            // front, just past the slab's 0.0035 face, and the lettering origin at 0.0044, so each
            // layer clears the one behind it.
            OBox(b, centre, right * (w * 0.5f), Vector3.up * (h * 0.5f), normal * 0.0035f,
                BackC, BackC, 0);
            var fc = centre + normal * 0.0037f;
            FaceK(_bf, fc - right * (w * 0.5f) - Vector3.up * (h * 0.5f),
                fc + right * (w * 0.5f) - Vector3.up * (h * 0.5f),
                fc + right * (w * 0.5f) + Vector3.up * (h * 0.5f),
                fc - right * (w * 0.5f) + Vector3.up * (h * 0.5f), SignBlue, 0);
            // org is the board's lower-left corner as the viewer sees it; every strip, line and
            // arrow is positioned from it in board units.
            var org = centre + normal * 0.0044f - right * (w * 0.5f) - Vector3.up * (h * 0.5f);
            float bord = 0.0062f, inset = 0.0075f;
            // Bottom, top, left and right border strips, each 0.0062 wide and inset 0.0075 from
            // the board edge; they go into the text buffer with SignWhite.
            Strip(org + right * inset + Vector3.up * inset, right, Vector3.up, w - 2 * inset, bord, true);
            Strip(org + right * inset + Vector3.up * (h - inset - bord), right, Vector3.up, w - 2 * inset, bord, true);
            Strip(org + right * inset + Vector3.up * inset, Vector3.up, right, h - 2 * inset, bord, false);
            Strip(org + right * (w - inset - bord) + Vector3.up * inset, Vector3.up, right, h - 2 * inset, bord, false);
            // When an arrow is drawn, a 0.95 h square on the left is reserved for it: the text
            // zone's start moves right by that much and its width shrinks by the same amount.
            float arrowSz = arrow ? h * 0.95f : 0f;
            float x0 = inset + 0.012f + arrowSz, zoneW = w - 2 * (inset + 0.012f) - arrowSz;
            bool hasTwo = !string.IsNullOrEmpty(line2);
            // Line centres and height caps: a single line is centred at 0.5 h with a cap of 0.36
            // h; two lines are centred at 0.67 h and 0.29 h with caps of 0.28 h and 0.22 h.
            float ch = hasTwo ? h * 0.67f : h * 0.5f;
            float chA = hasTwo ? h * 0.28f : h * 0.36f;
            float cy2 = h * 0.29f, chB = h * 0.22f;
            Line(org, right, Vector3.up, normal, x0, zoneW, ch, chA, line1);
            if (hasTwo) Line(org, right, Vector3.up, normal, x0, zoneW, cy2, chB, line2);
            // The arrow is 0.8 h in size, drawn at the left margin and centred vertically.
            if (arrow) Arrow(org, right, Vector3.up, inset + 0.012f, h * 0.5f, h * 0.8f);
        }

        // Thin border quad along a board edge: along unit vector, across unit vector, length and
        // strip width.
        private void Strip(Vector3 o, Vector3 along, Vector3 across, float len, float width, bool unused)
        {
            // The quad runs len along 'along' and width along 'across' from o, and goes into the
            // text buffer so it shares the lettering's colour and material.
            FaceK(_bt, o, o + along * len, o + along * len + across * width,
                o + across * width, SignWhite, 0);
        }

        // Centred text line: advance 3u per glyph, shrunk so the whole string fits both the zone
        // width and the letter height cap.
        private void Line(Vector3 org, Vector3 right, Vector3 up, Vector3 normal, float x0, float zoneW,
            float cy, float maxH, string s)
        {
            // Glyphs are 2 units wide with a 1-unit gap, so n glyphs span (3n - 1) units and stand
            // 4 units tall. u is the smaller of maxH / 4 and zoneW / (3n - 1). With zoneW 0.5,
            // maxH 0.08 and 10 characters, zoneW / 29 is about 0.0172, below 0.02, so width
            // decides and the text fills the zone exactly.
            int n = s.Length;
            if (n == 0) return;
            float u = Mathf.Min(maxH / 4f, zoneW / (3f * n - 1f));
            float text = (3f * n - 1f) * u;
            // The line is centred in the zone horizontally; starting at cy - 2u centres the
            // 4u-tall glyphs on cy.
            var p = org + right * (x0 + (zoneW - text) * 0.5f) + up * (cy - 2f * u);
            for (int i = 0; i < n; i++)
                MotorwayFont.Draw(_bt, s[i], p + right * (i * 3f * u), right, up, u, SignWhite);
        }

        // Diagonal arrow: shaft plus two head strokes, stroke width 0.11 of the size.
        private void Arrow(Vector3 org, Vector3 right, Vector3 up, float x0, float cy, float size)
        {
            // p is the lower-left corner of an s-by-s square centred on cy. The shaft runs from
            // (0.80, 0.12) to (0.22, 0.70), and two head strokes leave the tip down to (0.22,
            // 0.38) and right to (0.56, 0.70), so the arrow points up and to the left.
            float s = size;
            var p = org + right * x0 + up * (cy - s * 0.5f);
            MotorwayFont.Stroke(_bt, p, right, up, 0.80f * s, 0.12f * s, 0.22f * s, 0.70f * s, 0.11f * s, SignWhite);
            MotorwayFont.Stroke(_bt, p, right, up, 0.22f * s, 0.70f * s, 0.22f * s, 0.38f * s, 0.11f * s, SignWhite);
            MotorwayFont.Stroke(_bt, p, right, up, 0.22f * s, 0.70f * s, 0.56f * s, 0.70f * s, 0.11f * s, SignWhite);
        }

        // Overhead gantry across a straight block: two legs, a crossbeam and a direction board
        // over each carriageway.
        private void Gantry(int bx, int by, int q, Piece pc)
        {
            if (!pc.Vertical) BlockMask(bx - 1, by); else BlockMask(bx, by - 1);
            if (!pc.Vertical) BlockMask(bx + 1, by); else BlockMask(bx, by + 1);
            // A gantry stands every GantryEvery blocks, and on every block whose neighbour at either
            // end is a junction (3+ arms) when approach gantries are enabled.
            int alongA = pc.Vertical ? by : bx;
            // For a vertical piece apA looks at the block to the north and apB at the block to the
            // south; for a horizontal piece apA looks east and apB west. Either one being a
            // junction marks that side's board as an approach.
            bool apA = MotorwayDims.GantryApproach && ArmCount(pc.Vertical ? BlockMask(bx, by - 1) : BlockMask(bx + 1, by)) >= 3;
            bool apB = MotorwayDims.GantryApproach && ArmCount(pc.Vertical ? BlockMask(bx, by + 1) : BlockMask(bx - 1, by)) >= 3;
            // The ((a % n) + n) % n form gives a remainder in 0..n-1 even for a negative a. With
            // GantryEvery 4, blocks 0, 4, 8 and so on along the road qualify; GantryEvery 0 or
            // less disables this rule.
            bool grid = MotorwayDims.GantryEvery > 0
                && (((alongA % MotorwayDims.GantryEvery) + MotorwayDims.GantryEvery) % MotorwayDims.GantryEvery) == 0;
            if (!(grid || apA || apB)) return;

            var vAlong = pc.Vertical ? new Vector2(0, 1) : new Vector2(1, 0);
            var vAcross = pc.Vertical ? new Vector2(1, 0) : new Vector2(0, 1);
            // The gantry crosses the road at -0.5 along the block, the middle of the block's first
            // tile along the road, with its legs at ±GLegOff across.
            float tBlock = -0.5f;
            float off = MotorwayDims.GLegOff;
            var legMinus = vAcross * -off + vAlong * tBlock;
            var legPlus = vAcross * off + vAlong * tBlock;
            var fa = Wp(bx, by, legMinus);
            var fb = Wp(bx, by, legPlus);
            float fyA = FurnY(fa.x, fa.z), fyB = FurnY(fb.x, fb.z);
            // Across offset of each carriageway's centre: its inner edge plus half the width of
            // its lanes.
            float half = MotorwayDims.LaneEdgeInner + MotorwayDims.Lanes * MotorwayDims.LaneW * 0.5f;
            float beamH = MotorwayDims.GBoardH;
            float clear = MotorwayDims.GantryClear;
            // deckY is the highest surface under the legs and under both carriageway centres, so
            // the clearance holds over the highest point beneath the gantry.
            float deckY = Mathf.Max(fyA, fyB);
            var cA = Wp(bx, by, vAcross * -half + vAlong * tBlock);
            var cB = Wp(bx, by, vAcross * half + vAlong * tBlock);
            deckY = Mathf.Max(deckY, Mathf.Max(FurnY(cA.x, cA.z), FurnY(cB.x, cB.z)));
            // Boards hang from deckY + clear to deckY + clear + beamH, and the beam centre sits a
            // further half beam above, so the beam's underside meets the top of the boards.
            float beamY = deckY + clear + beamH + MotorwayDims.GBeam * 0.5f;

            // Legs.
            float stub = MotorwayDims.GLeg * 0.5f;
            // Each leg is emitted only by the tile whose quadrant holds its foot.
            foreach (int s in new[] { -1, 1 })
            {
                var legAt = s < 0 ? legMinus : legPlus;
                if (MotorwayShape.Quad(legAt) != q) continue;
                var fp = s < 0 ? fa : fb;
                float fy = s < 0 ? fyA : fyB;
                // The box spans from half a beam depth below the foot to the top of the beam:
                // centre (fy + beamY) / 2, half-height (beamY - fy) / 2 + GBeam / 2.
                OBox(_bf, new Vector3(fp.x, (fy + beamY) * 0.5f, fp.z),
                    new Vector3(stub, 0, 0), new Vector3(0, (beamY - fy) * 0.5f + MotorwayDims.GBeam * 0.5f, 0),
                    new Vector3(0, 0, stub), GantryC, GantryC, 0);
            }
            // Crossbeam across the corridor, one half per side.
            foreach (int s in new[] { -1, 1 })
            {
                // The beam is split into two halves, each running from a leg to the centre line.
                // Each half belongs to the quadrant holding its midpoint, so the two halves can
                // come from different tiles.
                var tabAt = vAcross * (s * off * 0.5f) + vAlong * tBlock;
                if (MotorwayShape.Quad(tabAt) != q) continue;
                var beamA = Wp(bx, by, vAcross * (s * off) + vAlong * tBlock);
                var beamB = Wp(bx, by, vAlong * tBlock);
                var mid = (beamA + beamB) * 0.5f; mid.y = beamY;
                var ex = (beamB - beamA) * 0.5f; ex.y = 0;
                // Beam thickness lies in the ground plane, perpendicular to the beam's run.
                var ez = new Vector3(-ex.z, 0, ex.x).normalized * (MotorwayDims.GBeam * 0.5f);
                OBox(_bf, mid, ex, Vector3.up * (MotorwayDims.GBeam * 0.5f), ez, GantryC, GantryC, 0);
            }

            // Direction boards over both carriageways: a destination, then the half-mile notice on
            // a junction approach or a second destination.
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is the board over the carriageway at -half across, side 1 the one at
                // +half.
                float across = side == 0 ? -half : half;
                var anchor = vAcross * across + vAlong * tBlock;
                if (MotorwayShape.Quad(anchor) != q) continue;
                // Because + binds tighter than &, the index is (lane + 2) & 3, the BH entry two
                // steps round from the lane: lane 1 reads BH[3] and lane 3 reads BH[1]. Dir3 turns
                // that block-plane direction into the board's world normal.
                int lane = pc.Vertical ? (side == 0 ? 0 : 2) : (side == 0 ? 1 : 3);
                var bn = Dir3(MotorwayNet.BH[lane + 2 & 3]);
                bool half2 = side == 0 ? apA : apB;
                var cwp = Wp(bx, by, anchor);
                var cp = new Vector3(cwp.x, deckY + clear + beamH * 0.5f, cwp.z);
                // Salts 11 + side and 29 + side give each side and each line its own hash. An
                // approach side shows "1/2 MILE" as its second line; if the two destinations come
                // out equal, the second becomes "RING ROAD".
                string d1 = Dest(bx, by, 11 + side), d2 = half2 ? "1/2 MILE" : Dest(bx, by, 29 + side);
                if (d2 == d1) d2 = "RING ROAD";
                Board(cp, bn, MotorwayDims.GBoardW, beamH, d1, d2, false);
            }
        }

        // Ramp signs: where a slip road touches a straight block, a board on two poles with a
        // destination, a junction number and an arrow.
        private void RampSigns(int bx, int by, int q, Piece pc)
        {
            // endC has bit side * 2 + ai set for each half of each arm whose contact tile is an
            // OnRamp; zero means no slip road touches this block.
            int endC = BlockContacts(bx, by);
            if (endC == 0) return;
            bool vert = pc.Vertical;
            var vAlong = vert ? new Vector2(0, 1) : new Vector2(1, 0);
            var vAcross = vert ? new Vector2(1, 0) : new Vector2(0, 1);
            for (int side = 0; side < 4; side++)
                for (int ai = 0; ai < 2; ai++)
                {
                    if ((endC & (1 << (side * 2 + ai))) == 0) continue;
                    // Only contacts beside the road are used: on a vertical road the N and S sides
                    // (0 and 2) are skipped, on a horizontal road E and W.
                    if ((side == 0 || side == 2) == vert) continue;
                    var dirU = MotorwayShape.Dir(side);
                    int k = -1;
                    // k is the last index whose MotorwayNet.BL entry equals the contact side's
                    // direction; the board faces BH[(k + 2) & 3].
                    for (int c = 0; c < 4; c++) if (MotorwayNet.BL[c] == dirU) k = c;
                    MotorwayShape.ContactTile(side, ai, out int tx, out int ty);
                    // The contact tile's offset is clamped to 0..1 in each axis to give a tile
                    // index 0..3 within the block; along is then that tile's row (vertical road)
                    // or column (horizontal road) as -0.5 or 0.5.
                    int jj = Mathf.Clamp(ty, 0, 1) * 2 + Mathf.Clamp(tx, 0, 1);
                    float along = vert ? (jj >> 1) - 0.5f : (jj & 1) - 0.5f;
                    var faceN = MotorwayNet.BH[k + 2 & 3];
                    // The sign moves along the road by MouthHalf + 0.08 toward the board's facing
                    // side and is clamped to ±0.985 so it stays within the block. Across, it sits
                    // 1.04 out on the contact side, just past the block edge at ±1.
                    float ta = Mathf.Clamp(along + Vector2.Dot(faceN, vAlong) * (MotorwayDims.MouthHalf + 0.08f), -0.985f, 0.985f);
                    float oc = Vector2.Dot(dirU, vAcross) * 1.04f;
                    var inset = vAcross * oc + vAlong * ta;
                    if (MotorwayShape.Quad(inset) != q) continue;
                    var pw = Wp(bx, by, inset);
                    var nrm = Dir3(faceN);
                    var right = Vector3.Cross(Vector3.up, -nrm).normalized;
                    float dy = FurnY(pw.x, pw.z);
                    float bw = MotorwayDims.SBoardW, bh = MotorwayDims.SBoardH, bot = MotorwayDims.SBottom;
                    // Two poles, then the board.
                    foreach (int st in new[] { -1, 1 })
                    {
                        // Poles stand 0.03 in from each board edge, each on the surface height at
                        // its own foot. Their height, bot + 0.75 bh, takes them three quarters of
                        // the way up the board, which spans bot to bot + bh.
                        var pp = pw + right * (st * (bw * 0.5f - 0.03f)); pp.y = FurnY(pp.x, pp.z);
                        float ht = bot + bh * 0.75f;
                        OBox(_bf, pp + Vector3.up * (ht * 0.5f), new Vector3(MotorwayDims.SPole * 0.5f, 0, 0),
                            Vector3.up * (ht * 0.5f), new Vector3(0, 0, MotorwayDims.SPole * 0.5f), GantryC, GantryC, 0);
                    }
                    var bcenter = new Vector3(pw.x, dy + bot + bh * 0.5f, pw.z);
                    // The destination is salted by contact side and half; the second line is a
                    // junction number J1 to J9 from another hash of the block.
                    Board(bcenter, nrm, bw, bh, Dest(bx + side, by + ai, 41),
                        "J" + (1 + (int)(Hash3(bx, by, 43 + side * 2 + ai) % 9)).ToString(), true);
                }
        }

        // ---------------------------------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------------------------------
        public int Revision { get; private set; }
        /// <summary>
        /// Counts cells created by Begin; nothing shown ever decreases it.
        /// </summary>
        public int Chunks { get; private set; }
        public bool On { get; private set; } = true;

        static Color32 Rgb(int r, int g, int b) { return new Color32((byte)r, (byte)g, (byte)b, 255); }
        /// <summary>
        /// Scales RGB by k, caps each channel at 255 and keeps alpha; the byte cast truncates, so
        /// 100 * 0.85 gives 85 and 101 * 0.85 gives 85 too.
        /// </summary>
        static Color32 Shade(Color32 c, float k)
        {
            return new Color32((byte)Mathf.Min(255f, c.r * k), (byte)Mathf.Min(255f, c.g * k),
                (byte)Mathf.Min(255f, c.b * k), c.a);
        }

        public void Init(CityGame g, CityRenderer r)
        {
            // Integer division gives the chunk grid, e.g. a 256-tile map has 8 by 8 chunks.
            _g = g; _r = r; _m = g.Sim.Map; _size = _m.Size; _n = _size / 32;
            MotorwayDims.Load(g.Data);
            // Cached ramp shapes are dropped whenever the dimensions are reloaded.
            RampShape.ClearCache();
            var sh = Resources.Load<Shader>("Shaders/CitySimStreets");
            _surf = new Material(sh) { name = "MotorwaySurface" };
            // All five materials share the streets shader. The surface, text, markings and pool
            // materials get _OffsetFactor/_OffsetUnits of -1, -2, -3 and -4, so each later layer
            // is offset further toward the camera than coplanar surface geometry.
            _surf.SetFloat("_OffsetFactor", -1f); _surf.SetFloat("_OffsetUnits", -1f);
            _detail = new Material(sh) { name = "MotorwayDetail" };
            _detail.SetFloat("_OffsetFactor", -3f); _detail.SetFloat("_OffsetUnits", -3f);
            _text = new Material(sh) { name = "MotorwaySignText" };
            _text.SetFloat("_OffsetFactor", -2f); _text.SetFloat("_OffsetUnits", -2f);
            _pool = new Material(sh) { name = "MotorwayPool" };
            _pool.SetFloat("_Mode", 1);          // additive blend (One, One)
            _pool.SetFloat("_SrcBlend", 1);
            _pool.SetFloat("_DstBlend", 1);
            _pool.SetFloat("_ZWrite", 0);        // no depth write
            _pool.SetFloat("_OffsetFactor", -4f); _pool.SetFloat("_OffsetUnits", -4f);
            // Geometry (2000) + 1000 is 3000, Unity's Transparent queue, so the additive,
            // depth-write-free pools draw after opaque geometry.
            _pool.renderQueue = (int)RenderQueue.Geometry + 1000;   // transparent queue
            _cells = new Cell[_n * _n];
            On = !Disabled;
            // Deck arrays are dropped so PrepareDeck reallocates them at the current map size.
            _deckD = null; _deckSrc = null; _deckDone = null;
        }

        /// <summary>
        /// Swaps in the simulation's current map but keeps _size and _cells, so the new map is
        /// expected to have the same size.
        /// </summary>
        public void Rebind() { if (_g != null) { _m = _g.Sim.Map; _deckDone = null; } }

        public void SetOn(bool on)
        {
            if (on == On) return;
            // Bumping Revision changes every chunk's Salt, and the renderer is asked to force all
            // chunks.
            On = on; Revision++;
            if (_r != null) _r.ForceAll();
        }

        void OnDestroy()
        {
            // Meshes created with new Mesh are not freed along with their GameObjects, so each
            // cell's meshes are destroyed here; the cell objects are children of this one.
            if (_cells == null) return;
            foreach (var c in _cells) if (c != null)
            {
                if (c.Surf != null) Destroy(c.Surf); if (c.Detail != null) Destroy(c.Detail);
                if (c.Furn != null) Destroy(c.Furn); if (c.Pool != null) Destroy(c.Pool);
                if (c.Text != null) Destroy(c.Text);
            }
        }

        // ---------------------------------------------------------------------------------------
        // Junction planning: block masks and ramp contacts
        // ---------------------------------------------------------------------------------------
        public bool Handles(int i)
        {
            // Off makes every tile unclaimed by motorways, whatever its kind.
            var k = _m.Kind[i];
            return On && (k == CS.TileKind.Highway || k == CS.TileKind.OnRamp);
        }
        public bool IsDeck(int i) { return _m.Kind[i] == CS.TileKind.Highway && _m.Variant[i] == 1; }

        private bool InB(int x, int y) { return x >= 0 && y >= 0 && x < _size && y < _size; }

        // Ramp tiles never feed a block mask.
        private bool Hwy(int x, int y) { return InB(x, y) && _m.Kind[y * _size + x] == CS.TileKind.Highway; }
        private bool Ramp(int x, int y) { return InB(x, y) && _m.Kind[y * _size + x] == CS.TileKind.OnRamp; }
        /// <summary>
        /// A connection tile is a highway tile the map marks with IsConnection; BlockMask uses it
        /// only at the map edge.
        /// </summary>
        private bool Conn(int x, int y) { return InB(x, y) && _m.Kind[y * _size + x] == CS.TileKind.Highway && _m.IsConnection(y * _size + x); }

        private int BlockMask(int bx, int by) // bx = x>>1, by = y>>1; mask bits N=1,E=2,S=4,W=8
        {
            // A block covers tiles (2bx..2bx+1, 2by..2by+1), and north is y - 1. The N bit is set
            // when either tile directly above the block is highway (deck tiles included), or the
            // block is on row 0 and either of its top tiles is a connection. E, S and W follow the
            // same pattern. For example, block (3, 0) with a connection at tile (6, 0) gets N.
            int x = bx * 2, y = by * 2, m = 0;
            // An arm points at a neighbouring highway tile, or at the map edge when the block's
            // edge tiles there are connections.
            if (Hwy(x, y - 1) || Hwy(x + 1, y - 1) || (y == 0 && (Conn(x, y) || Conn(x + 1, y)))) m |= 1;
            if (Hwy(x + 2, y) || Hwy(x + 2, y + 1) || (x + 2 >= _size && (Conn(x + 1, y) || Conn(x + 1, y + 1)))) m |= 2;
            if (Hwy(x, y + 2) || Hwy(x + 1, y + 2) || (y + 2 >= _size && (Conn(x, y + 1) || Conn(x + 1, y + 1)))) m |= 4;
            if (Hwy(x - 1, y) || Hwy(x - 1, y + 1) || (x == 0 && (Conn(x, y) || Conn(x, y + 1)))) m |= 8;
            return m;
        }

        // Block mask of the block holding tile (x, y).
        public int MaskAt(int x, int y) { return BlockMask(x >> 1, y >> 1); }

        // Contact bits for one block: arm q (0 N, 1 E, 2 S, 3 W) half ai is set when its contact
        // tile is a MotorwayRamp.
        private int BlockContacts(int bx, int by)
        {
            // MotorwayShape.ContactTile supplies, for each arm q and half ai, a tile offset from
            // the block's top-left tile; only OnRamp tiles there set a bit.
            int x = bx * 2, y = by * 2, m = 0;
            for (int q = 0; q < 4; q++)
                for (int ai = 0; ai < 2; ai++)
                {
                    MotorwayShape.ContactTile(q, ai, out int tx, out int ty);
                    if (Ramp(x + tx, y + ty)) m |= 1 << (q * 2 + ai);
                }
            return m;
        }

        // ---------------------------------------------------------------------------------------
        // Revision salt: hashes the motorway tiles of a 32-tile block plus a 2-tile apron (wider
        // when the block holds deck tiles, so the deck ramps follow their neighbours).
        // ---------------------------------------------------------------------------------------
        public ulong Salt(int x0, int y0)
        {
            // The seed mixes Revision + 1 with MotorwayDims.Version, so toggling On or loading new
            // dimensions changes every chunk's salt.
            var s = (ulong)(Revision + 1) * 11400714819323198485ul ^ (ulong)MotorwayDims.Version;
            int b = 32;
            bool any = false;
            bool deckNear = false;
            // The inner loop indexes tiles without bounds checks, so the 32-tile block must lie
            // inside the map. Each motorway tile folds in its kind plus 64 when it is a deck and
            // 128 when it is a connection, by XOR and multiply.
            for (int y = y0; y < y0 + b; y++)
                for (int x = x0; x < x0 + b; x++)
                {
                    int i = y * _size + x;
                    var k = _m.Kind[i];
                    if (k != CS.TileKind.Highway && k != CS.TileKind.OnRamp) continue;
                    any = true;
                    bool deck = k == CS.TileKind.Highway && _m.Variant[i] == 1;
                    if (deck) deckNear = true;
                    s = (s ^ ((ulong)((byte)k + (deck ? 64 : 0) + (_m.IsConnection(i) ? 128 : 0)))) * 1099511628211ul;
                }
            // The apron is 2 tiles normally, and DeckRampTiles + 2 when the block holds a deck,
            // matching the rectangle PrepareDeck floods, since deck heights depend on land highway
            // that far away.
            int ring = deckNear ? MotorwayDims.DeckRampTiles + 2 : 2;
            // With no motorway tile in the block or within 2 tiles of it, the salt is just the
            // seed.
            if (!any && !HighwayNear(x0 - 2, y0 - 2, b + 4)) return s;
            for (int y = y0 - ring; y < y0 + b + ring; y++)
                for (int x = x0 - ring; x < x0 + b + ring; x++)
                {
                    // Skips tiles off the map and tiles of the inner block, which were already
                    // hashed.
                    if (!InB(x, y) || (x >= x0 && x < x0 + b && y >= y0 && y < y0 + b)) continue;
                    int i = y * _size + x;
                    var k = _m.Kind[i];
                    if (k != CS.TileKind.Highway && k != CS.TileKind.OnRamp) continue;
                    if (!deckNear && (x < x0 - 2 || x >= x0 + b + 2 || y < y0 - 2 || y >= y0 + b + 2)) continue;
                    // Apron tiles also fold in their offset from the block corner; adding 100
                    // keeps negative offsets positive before shifting them by 256 (x) and 65536
                    // (y).
                    s = (s ^ ((ulong)((byte)k + (_m.Variant[i] == 1 ? 64 : 0) +
                        (_m.IsConnection(i) ? 128 : 0) + (x - x0 + 100) * 256 + (y - y0 + 100) * 65536))) * 1099511628211ul;
                }
            return s;
        }

        private bool HighwayNear(int x0, int y0, int w)
        {
            // Scans a w-by-w square clamped to the map and stops at the first Highway or OnRamp
            // tile.
            for (int y = Mathf.Max(0, y0); y < Mathf.Min(_size, y0 + w); y++)
                for (int x = Mathf.Max(0, x0); x < Mathf.Min(_size, x0 + w); x++)
                {
                    var k = _m.Kind[y * _size + x];
                    if (k == CS.TileKind.Highway || k == CS.TileKind.OnRamp) return true;
                }
            return false;
        }

        // ---------------------------------------------------------------------------------------
        // Emission
        // ---------------------------------------------------------------------------------------
        public void Begin(int cx, int cy)
        {
            int idx = cy * _n + cx;
            var c = _cells[idx];
            if (c == null)
            {
                // While Off, a chunk that has never had a cell gets none and emission is skipped;
                // a chunk that already has a cell is rebuilt and End then keeps it hidden.
                if (!On) { _cur = null; return; }
                c = new Cell
                {
                    Surf = new Mesh { name = "MotorwaySurface" },
                    Detail = new Mesh { name = "MotorwayDetail" },
                    Furn = new Mesh { name = "MotorwayFurniture" },
                    Pool = new Mesh { name = "MotorwayPools" },
                    Text = new Mesh { name = "MotorwaySignText" }
                };
                // One root object carries the surface mesh; markings, furniture (barriers, lamps,
                // gantries, signs), pools and lettering are child objects, so Draw can switch each
                // on or off separately. Furniture uses the surface material.
                c.Go = new GameObject("Motorways " + cx + "," + cy);
                c.Go.transform.SetParent(transform, false);
                c.Go.AddComponent<MeshFilter>().sharedMesh = c.Surf;
                c.SurfR = c.Go.AddComponent<MeshRenderer>(); c.SurfR.sharedMaterial = _surf; Flat(c.SurfR);
                c.DetailGo = new GameObject("Markings");
                c.DetailGo.transform.SetParent(c.Go.transform, false);
                c.DetailGo.AddComponent<MeshFilter>().sharedMesh = c.Detail;
                c.DetailR = c.DetailGo.AddComponent<MeshRenderer>(); c.DetailR.sharedMaterial = _detail; Flat(c.DetailR);
                c.FurnGo = new GameObject("Barriers");
                c.FurnGo.transform.SetParent(c.Go.transform, false);
                c.FurnGo.AddComponent<MeshFilter>().sharedMesh = c.Furn;
                c.FurnR = c.FurnGo.AddComponent<MeshRenderer>(); c.FurnR.sharedMaterial = _surf; Flat(c.FurnR);
                c.PoolGo = new GameObject("Light pools");
                c.PoolGo.transform.SetParent(c.Go.transform, false);
                c.PoolGo.AddComponent<MeshFilter>().sharedMesh = c.Pool;
                c.PoolR = c.PoolGo.AddComponent<MeshRenderer>(); c.PoolR.sharedMaterial = _pool; Flat(c.PoolR);
                c.TextGo = new GameObject("Sign lettering");
                c.TextGo.transform.SetParent(c.Go.transform, false);
                c.TextGo.AddComponent<MeshFilter>().sharedMesh = c.Text;
                c.TextR = c.TextGo.AddComponent<MeshRenderer>(); c.TextR.sharedMaterial = _text; Flat(c.TextR);
                _cells[idx] = c;
                Chunks++;
            }
            _cur = c;
            // The buffers still hold the previous chunk's geometry until cleared here.
            _bs.Clear(); _bd.Clear(); _bf.Clear(); _bp.Clear(); _bt.Clear();
            c.TrisSurf = c.TrisDetail = c.TrisFurn = c.TrisPool = c.TrisText = c.HighwayTiles = c.RampTiles = 0;
            // x0 is the chunk's west edge and z1 its north edge in world units; the centre's
            // height is fixed at 6 for Draw's distance test.
            float x0 = _g.X0 + cx * 32, z1 = _g.Z1 - cy * 32, span = 32;
            c.Centre = new Vector3(x0 + span * 0.5f, 6f, z1 - span * 0.5f);
            c.Any = false;
            // Pre-scan the block for deck tiles and flood the deck height field once.
            PrepareDeck(cx, cy);
        }

        public void End()
        {
            var c = _cur;
            if (c == null) return;
            // Uploads each buffer into its mesh; triangle counts are index counts divided by
            // three.
            _bs.Apply(c.Surf); _bd.Apply(c.Detail); _bf.Apply(c.Furn); _bp.Apply(c.Pool); _bt.Apply(c.Text);
            c.TrisSurf = _bs.T0.Count / 3; c.TrisDetail = _bd.T0.Count / 3;
            c.TrisFurn = _bf.T0.Count / 3; c.TrisPool = _bp.T0.Count / 3; c.TrisText = _bt.T0.Count / 3;
            // Only surface, marking and furniture vertices count as content; a chunk with only
            // pools or lettering stays hidden.
            c.Any = _bs.V.Count > 0 || _bd.V.Count > 0 || _bf.V.Count > 0;
            c.Go.SetActive(c.Any && On);
            _cur = null;
        }

        // Preview path: build into the scratch buffers and hand the meshes to the caller.
        public void BeginPreview()
        {
            // Preview uses the same scratch buffers as chunk emission, so it must not run between
            // a Begin and its End; Tile calls made until EndPreview build preview geometry.
            if (!On) { _cur = null; return; }
            if (_previewCell == null) _previewCell = new Cell();
            _cur = _previewCell;
            _bs.Clear(); _bd.Clear(); _bf.Clear(); _bp.Clear(); _bt.Clear();
        }
        public void EndPreview(Transform parent, int layer, System.Collections.Generic.List<Object> owned)
        {
            // Does nothing unless BeginPreview started the current emission.
            if (_cur == null || _cur != _previewCell) return;
            _cur = null;
            Part(parent, "Preview motorway surface", _bs, _surf, layer, owned);
            Part(parent, "Preview motorway markings", _bd, _detail, layer, owned);
            Part(parent, "Preview motorway barriers", _bf, _surf, layer, owned);
            Part(parent, "Preview motorway lettering", _bt, _text, layer, owned);
            _bs.Clear(); _bd.Clear(); _bf.Clear(); _bp.Clear(); _bt.Clear();
        }
        private static void Part(Transform parent, string name, Buf b, Material mat, int layer, List<Object> owned)
        {
            // An empty buffer creates nothing. Each mesh made is added to owned, which the caller
            // is responsible for destroying.
            if (b.V.Count == 0) return;
            var mesh = new Mesh { name = name };
            owned.Add(mesh);
            b.Apply(mesh);
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            Flat(mr);
        }

        private static void Flat(MeshRenderer mr)
        {
            // No shadow casting and no light or reflection probes; receiving shadows stays on.
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = true;
            mr.lightProbeUsage = LightProbeUsage.Off; mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Camera.main may be null, in which case Draw returns at once.
        /// </summary>
        void Update() { Draw(Camera.main, null); }

        public void Draw(Camera cam, Camera only)
        {
            if (_cells == null || cam == null) return;
            if (!On)
            {
                // While Off, every cell root is hidden and the per-part checks are skipped.
                foreach (var c in _cells)
                    if (c != null && c.Go != null && c.Go.activeSelf) c.Go.SetActive(false);
                return;
            }
            var o = cam.transform.position;
            foreach (var c in _cells)
            {
                if (c == null || c.Go == null) continue;
                // A root hidden earlier is shown again as soon as the cell has content and On is
                // set.
                if (c.Any && !c.Go.activeSelf) c.Go.SetActive(true);
                if (!c.Any) continue;
                float d = (c.Centre - o).magnitude - 24f; // expand by about half the cell diagonal
                bool show = d < FurnitureRange, det = d < DetailRange;
                if (c.DetailGo.activeSelf != det) c.DetailGo.SetActive(det);
                if (c.FurnGo.activeSelf != show) c.FurnGo.SetActive(show);
                // Pools need the furniture range, some pool triangles and a day-night lamp level
                // above 0.01.
                bool pools = show && c.TrisPool > 0 && CityDayNight.Lamp > 0.01f;
                if (c.PoolGo.activeSelf != pools) c.PoolGo.SetActive(pools);
                // Lettering has its own range, STextRange, independent of the furniture range.
                bool txt = c.TrisText > 0 && d < MotorwayDims.STextRange;
                if (c.TextGo.activeSelf != txt) c.TextGo.SetActive(txt);
            }
        }

        public struct Stats
        {
            public int Chunks, HighwayTiles, RampTiles;
            public int TrisSurf, TrisDetail, TrisFurn, TrisPool, TrisText;
            public int DrawCalls, DrawCallsNight;
        }

        /// <summary>
        /// Only active cells with content are counted. Draw calls are one for the surface plus one
        /// each for markings, furniture and text when they have triangles; the night figure adds
        /// one for pools. These come from triangle counts, not from which child objects Draw
        /// currently shows.
        /// </summary>
        public Stats Count()
        {
            var s = new Stats();
            if (_cells == null) return s;
            foreach (var c in _cells)
            {
                if (c == null || !c.Any || !c.Go.activeSelf) continue;
                s.Chunks++; s.HighwayTiles += c.HighwayTiles; s.RampTiles += c.RampTiles;
                s.TrisSurf += c.TrisSurf; s.TrisDetail += c.TrisDetail; s.TrisFurn += c.TrisFurn;
                s.TrisPool += c.TrisPool; s.TrisText += c.TrisText;
                int dc = 1 + (c.TrisDetail > 0 ? 1 : 0) + (c.TrisFurn > 0 ? 1 : 0) + (c.TrisText > 0 ? 1 : 0);
                s.DrawCalls += dc; s.DrawCallsNight += dc + (c.TrisPool > 0 ? 1 : 0);
            }
            return s;
        }

        // ---------------------------------------------------------------------------------------
        // Deck elevation: deck tiles rise from the heights of the land highway they connect to
        // up to the deck clearance over DeckRampTiles tiles.
        // ---------------------------------------------------------------------------------------
        private CityStreets.Corners GroundCorners(int x, int y)
        {
            // Corner indices passed to TileCornerY are 0 NW, 1 NE, 2 SW and 3 SE.
            var c = new CityStreets.Corners();
            c.Nw = _g.TileCornerY(x, y, 0); c.Ne = _g.TileCornerY(x, y, 1);
            c.Sw = _g.TileCornerY(x, y, 2); c.Se = _g.TileCornerY(x, y, 3);
            return c;
        }

        // Land highway: a ground-level highway tile or a MotorwayRamp.
        private bool LandHwy(int x, int y)
        {
            if (!InB(x, y)) return false;
            int k = y * _size + x;
            var kind = _m.Kind[k];
            // Deck tiles are the only highway tiles that are not land highway.
            return (kind == CS.TileKind.Highway && _m.Variant[k] != 1) || kind == CS.TileKind.OnRamp;
        }

        private bool BridgeHwy(int x, int y) { return InB(x, y) && IsDeck(y * _size + x); }

        // Per-block deck pre-scan + one flood over the block plus the ramp ring. Valid until the
        // next Begin.
        private short[] _deckD;
        private float[] _deckSrc;
        private bool[] _deckDone;

        private void PrepareDeck(int cx, int cy)
        {
            // Stops at the first deck tile found; a chunk without any leaves the arrays as they
            // are.
            int b = 32, ramp = MotorwayDims.DeckRampTiles;
            int x0 = cx * b, y0 = cy * b;
            bool any = false;
            for (int y = y0; y < y0 + b && !any; y++)
                for (int x = x0; x < x0 + b; x++)
                    if (BridgeHwy(x, y)) { any = true; break; }
            if (!any) return;
            // Allocated once, at full map size, on the first chunk that has a deck.
            if (_deckD == null) { _deckD = new short[_size * _size]; _deckSrc = new float[_size * _size]; }
            // The flooded rectangle is the block plus ramp + 2 tiles before it and ramp + 1 after
            // it, inclusive and clamped to the map. With chunk column 1, ramp 6 and a 256-tile
            // map, columns run 24 to 71.
            int rx0 = Mathf.Max(0, x0 - ramp - 2), ry0 = Mathf.Max(0, y0 - ramp - 2);
            int rx1 = Mathf.Min(_size - 1, x0 + b + ramp + 1), ry1 = Mathf.Min(_size - 1, y0 + b + ramp + 1);
            Flood(rx0, ry0, rx1, ry1, ramp);
        }

        // Multi-source distance flood from the land highway inside the prepared rectangle; deck
        // tiles it never reaches are set past the ramp length at full clearance.
        private void Flood(int rx0, int ry0, int rx1, int ry1, int R)
        {
            // 32767 is short.MaxValue and marks deck tiles not reached yet.
            const short Inf = 32767;
            _q.Clear();
            float cap = MotorwayDims.DeckClearance;
            for (int y = ry0; y <= ry1; y++) for (int x = rx0; x <= rx1; x++)
            {
                int k = y * _size + x;
                if (LandHwy(x, y))
                {
                    // Seeds are every land-highway tile in the rectangle, at distance 0 with the
                    // mean of its four corner heights as source.
                    _deckD[k] = 0; _deckSrc[k] = (_g.TileCornerY(x, y, 0) + _g.TileCornerY(x, y, 1)
                        + _g.TileCornerY(x, y, 2) + _g.TileCornerY(x, y, 3)) * 0.25f;
                    _q.Enqueue(k);
                }
                else if (BridgeHwy(x, y)) { _deckD[k] = Inf; _deckSrc[k] = cap; }
            }
            int[] ddx = { 0, 1, 0, -1 }, ddy = { -1, 0, 1, 0 };
            // Breadth-first search that expands only onto deck tiles inside the rectangle. Each
            // deck tile takes its parent's distance + 1 and copies the parent's source height, so
            // it inherits the height of the seed that reached it first in queue order.
            while (_q.Count > 0)
            {
                int cur = _q.Dequeue();
                int cx = cur % _size, cy = cur / _size; short d = _deckD[cur];
                for (int e = 0; e < 4; e++)
                {
                    int nx = cx + ddx[e], ny = cy + ddy[e];
                    if (nx < rx0 || ny < ry0 || nx > rx1 || ny > ry1 || !BridgeHwy(nx, ny)) continue;
                    int nk = ny * _size + nx;
                    if (_deckD[nk] != Inf) continue;
                    _deckD[nk] = (short)(d + 1);
                    _deckSrc[nk] = _deckSrc[cur];
                    _q.Enqueue(nk);
                }
            }
            // Deck tiles cut off from any land highway in the rectangle get distance R + 4. In
            // DeckCorner that gives (R + 3.5) / R, clamped to 1, which means full clearance.
            for (int y = ry0; y <= ry1; y++) for (int x = rx0; x <= rx1; x++)
            {
                int k = y * _size + x;
                if (!BridgeHwy(x, y) || _deckD[k] != Inf) continue;
                _deckD[k] = (short)(R + 4); _deckSrc[k] = cap;
            }
        }

        // Deck height at a tile corner: a touching land highway corner wins; otherwise a smooth
        // ramp from the averaged source height to the deck clearance.
        private float DeckCorner(int cx, int cy)
        {
            // Corner (cx, cy) is shared by four tiles: it is the SE corner (3) of the NW tile, the
            // SW corner (2) of the NE tile, the NE corner (1) of the SW tile and the NW corner (0)
            // of the SE tile. The first land-highway tile in that order supplies the height, so
            // decks meet land roads without a step.
            int[] qx = { cx - 1, cx, cx - 1, cx }, qy = { cy - 1, cy - 1, cy, cy };
            int[] k0 = { 3, 2, 1, 0 };
            for (int i = 0; i < 4; i++)
                if (LandHwy(qx[i], qy[i])) return _g.TileCornerY(qx[i], qy[i], k0[i]);
            float sum = 0; float src = 0; int n = 0;
            for (int i = 0; i < 4; i++)
                if (BridgeHwy(qx[i], qy[i]))
                {
                    int k = qy[i] * _size + qx[i];
                    // Without flood data, a deck neighbour counts as distance 99, which is past
                    // any ramp, together with a clearance source.
                    sum += _deckD != null ? _deckD[k] : 99;
                    src += _deckSrc != null ? _deckSrc[k] : MotorwayDims.DeckClearance;
                    n++;
                }
            if (n == 0) return MotorwayDims.DeckClearance;
            // Mean distance minus 0.5 over the ramp length, clamped to 0..1 and smoothstepped,
            // blends from the source height to the clearance. With DeckRampTiles 4, a corner
            // between deck tiles at distances 1 and 2 has mean 1.5, so t = 0.25, which smoothsteps
            // to about 0.156 of the rise.
            float t = Mathf.Clamp01((sum / n - 0.5f) / MotorwayDims.DeckRampTiles);
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(src / n, MotorwayDims.DeckClearance, t);
        }

        private CityStreets.Corners DeckCorners(int x, int y)
        {
            var c = new CityStreets.Corners();
            // Each corner is computed from the four tiles around it, so adjacent deck tiles agree
            // on their shared corners.
            c.Nw = DeckCorner(x, y); c.Ne = DeckCorner(x + 1, y);
            c.Sw = DeckCorner(x, y + 1); c.Se = DeckCorner(x + 1, y + 1);
            return c;
        }

        // Deck surface height at a world point over a deck tile (tarmac top).
        public bool DeckSurfaceY(float wx, float wz, out float y)
        {
            y = 0;
            // Returns false while Off or before any deck has been flooded.
            if (!On || _deckD == null) return false;
            int x = Mathf.FloorToInt(wx - _g.X0), by = Mathf.FloorToInt(_g.Z1 - wz);
            if (!BridgeHwy(x, by)) return false;
            var co = DeckCorners(x, by);
            // Fractions within the tile are clamped to 0..1 and passed to CityStreets.PlaneAuto
            // with the deck corners; the tarmac height is then added on top.
            y = CityStreets.PlaneAuto(co, Mathf.Clamp01(wx - (_g.X0 + x)), Mathf.Clamp01(_g.Z1 - by - wz))
                + MotorwayDims.HTarmac;
            return true;
        }

        // Tile-local lamp position: beside the kerb on a straight, toward the block centre on
        // bends and junctions.
        public Vector2 PolePos(int x, int y)
        {
            int bx = x >> 1, by = y >> 1, px = x & 1, py = y & 1;
            int m = BlockMask(bx, by);
            // ko = (KerbOut + 1) / 2; with KerbOut 0.6 it is 0.8.
            float ko = (MotorwayDims.KerbOut + 1f) * 0.5f;
            // Only N or S arms: a left-hand tile (px 0) gets x = 1 - ko, a right-hand tile x = ko,
            // both at mid height; with ko 0.8 that is 0.2 and 0.8.
            if ((m & 10) == 0 && (m & 5) != 0) return new Vector2(px == 0 ? 1f - ko : ko, 0.5f); // N-S column
            // No N or S arm (E-W, and also mask 0): the same rule applies to y by row.
            if ((m & 5) == 0) return new Vector2(0.5f, py == 0 ? 1f - ko : ko);                   // E-W row
            float inn = 1f - ko;
            // Bends and junctions: both axes use inn = 1 - ko, mirrored for the second tile of the
            // pair.
            return new Vector2(px == 0 ? inn : 1f - inn, py == 0 ? inn : 1f - inn);
        }

        // Shape for a tile's block (its arms and ramp contacts); q is the tile's quadrant within
        // the block.
        public MotorwayNet NetOf(int tile, out int q)
        {
            int x = tile % _size, y = tile / _size;
            // Quadrant numbering is 0 NW, 1 NE, 2 SW, 3 SE within the block.
            q = (y & 1) * 2 + (x & 1);
            return MotorwayNet.Get(BlockMask(x >> 1, y >> 1), BlockContacts(x >> 1, y >> 1));
        }

        // Shape for a block given in block coordinates.
        public MotorwayNet NetOfBlock(int bx, int by)
        {
            return MotorwayNet.Get(BlockMask(bx, by), BlockContacts(bx, by));
        }

        // A tile counts as a junction when its block is one, or when a MotorwayRamp touches it.
        public bool JunctionTile(int tile)
        {
            var net = NetOf(tile, out _);
            if (net.Junction) return true;
            int x = tile % _size, y = tile / _size;
            // Tiles beside an OnRamp in any of the four directions also count, even on a straight
            // block.
            return Ramp(x, y - 1) || Ramp(x + 1, y) || Ramp(x, y + 1) || Ramp(x - 1, y);
        }

        private Vector3 Wp(int bx, int by, Vector2 p)
        {
            // The block's centre is at world x X0 + 2bx + 1 and z Z1 - 2by - 1; p is in block
            // units, with ±1 at the block edges and +y toward -z. Block 3 with p.x = 0.5 lands at
            // X0 + 7.5.
            return new Vector3(_g.X0 + bx * 2 + 1f + p.x, 0, _g.Z1 - by * 2 - 1f - p.y);
        }

        // Surface height at a world point over tile (x, y).
        private static float SurfY(CityStreets.Corners co, int x, int y, float wx, float wz, CityGame g)
        {
            // Fractional coordinates are clamped to the tile, so a point just beyond it takes the
            // value on the tile's edge.
            return CityStreets.PlaneAuto(co, Mathf.Clamp01(wx - (g.X0 + x)), Mathf.Clamp01(g.Z1 - y - wz));
        }

        // Emit one shape layer on tile (x, y), following the tile's corner heights plus lift.
        private void Emit(CityStreetShape.Layer l, int x, int y, CityStreets.Corners co, Color32 col,
            float kind, float wear, float lift, Buf b)
        {
            // Layer points are tile-local 0..1; each vertex is raised by its plane height from the
            // corners plus lift, and indices are offset by the vertices already in the buffer.
            if (l == null || l.Idx.Length == 0) return;
            int baseV = b.V.Count;
            for (int i = 0; i < l.Pts.Length; i++)
                b.Vert(new Vector3(_g.X0 + x + l.Pts[i].x,
                    CityStreets.Plane(co, l.Side[i], l.Pts[i].x, l.Pts[i].y) + lift,
                    _g.Z1 - y - l.Pts[i].y), col, kind, wear);
            for (int i = 0; i < l.Idx.Length; i += 3) b.Tri(baseV + l.Idx[i], baseV + l.Idx[i + 1], baseV + l.Idx[i + 2]);
        }

        public void Tile(int x, int y)
        {
            var c = _cur;
            if (c == null) return;
            int i = y * _size + x;
            var kind = _m.Kind[i];
            // Every buffer stamps this tile's coordinates into UV2 of the vertices that follow.
            _bs.Tile = _bd.Tile = _bf.Tile = _bp.Tile = _bt.Tile = new Vector2(x, y);
            if (kind == CS.TileKind.Highway)
            {
                c.HighwayTiles++;
                HighwayTile(x, y, i);
            }
            else if (kind == CS.TileKind.OnRamp)
            {
                c.RampTiles++;
                RampTile(x, y);
            }
        }

        private void HighwayTile(int x, int y, int i)
        {
            // q is the quadrant within the block and selects which of the block shape's per-tile
            // layers to emit.
            int bx = x >> 1, by = y >> 1, px = x & 1, py = y & 1, q = py * 2 + px;
            var net = MotorwayShape.Get(BlockMask(bx, by), BlockContacts(bx, by));
            bool deck = _m.Variant[i] == 1;
            var co = deck ? DeckCorners(x, y) : GroundCorners(x, y);
            // Layers 0 verge (deck concrete on a deck), 1 kerb, 2 tarmac with kind 1 and wear
            // 0.15, and 3 markings lifted 0.0025 above the tarmac into the detail buffer.
            var L = net.Tiles[q];
            float vLift = MotorwayDims.HVerge, kLift = MotorwayDims.HKerb, tLift = MotorwayDims.HTarmac;
            Emit(L[0], x, y, co, deck ? DeckC : VergeC, 0, 0, vLift, _bs);
            Emit(L[1], x, y, co, KerbC, 0, 0, kLift, _bs);
            Emit(L[2], x, y, co, TarmacC, 1, 0.15f, tLift, _bs);
            Emit(L[3], x, y, co, MarkC, 0, 0, tLift + 0.0025f, _bd);
            Furniture(bx, by, x, y, q, deck);
            // Rails and posts on every tile (parapets on deck tiles); deck tiles add skirt walls
            // and piers.
            foreach (var r in net.Rails[q]) RailBox(bx, by, x, y, co, r, deck);
            foreach (var p in net.Posts[q]) PostBox(bx, by, x, y, co, p, deck);
            if (deck)
            {
                foreach (var w in net.Walls[q]) SkirtWall(bx, by, x, y, co, w);
                foreach (var p in net.Piers[q]) Pier(bx, by, x, y, co, p);
            }
        }

        // Flat-shaded quad with kind 0.
        private static void Face(Buf b, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color32 col)
        {
            // Same as FaceK with kind and aux fixed at 0.
            int a = b.Vert(p0, col, 0, 0), c = b.Vert(p1, col, 0, 0), d = b.Vert(p2, col, 0, 0), e = b.Vert(p3, col, 0, 0);
            b.Tri(a, c, d); b.Tri(a, d, e);
        }

        // Steel safety rail (or concrete parapet on a deck) between two block-local points.
        private void RailBox(int bx, int by, int x, int y, CityStreets.Corners co, MotorwayShape.RailSeg r, bool deck)
        {
            // Zero-length segments are skipped. Each end's base height is sampled separately, so
            // the rail follows the slope of the tile.
            var p0 = Wp(bx, by, r.A); var p1 = Wp(bx, by, r.B);
            var dir = p1 - p0; dir.y = 0; if (dir.sqrMagnitude < 1e-10f) return; dir.Normalize();
            float y0 = SurfY(co, x, y, p0.x, p0.z, _g) + (deck ? MotorwayDims.HTarmac : MotorwayDims.HVerge);
            float y1 = SurfY(co, x, y, p1.x, p1.z, _g) + (deck ? MotorwayDims.HTarmac : MotorwayDims.HVerge);
            // On a deck the barrier is a parapet from the tarmac top up to Parapet, ParapetWidth
            // wide; on the ground it is a rail from RailBottom to RailTop above the verge,
            // RailWidth wide.
            float hw = (deck ? MotorwayDims.ParapetWidth : MotorwayDims.RailWidth) * 0.5f;
            float bot = deck ? 0f : MotorwayDims.RailBottom, top = deck ? MotorwayDims.Parapet : MotorwayDims.RailTop;
            var perp = new Vector3(-dir.z, 0, dir.x) * hw;
            var col = deck ? ParapetC : SteelC;
            var a0 = new Vector3(p0.x, y0 + bot, p0.z);
            var a1 = new Vector3(p0.x, y0 + top, p0.z);
            var b0 = new Vector3(p1.x, y1 + bot, p1.z);
            var b1 = new Vector3(p1.x, y1 + top, p1.z);
            // Only the top and both sides are drawn; ends and underside are left open.
            Face(_bf, a1 - perp, b1 - perp, b1 + perp, a1 + perp, col);
            Face(_bf, a0 + perp, b0 + perp, b1 + perp, a1 + perp, Shade(col, 0.8f));
            Face(_bf, a0 - perp, b0 - perp, b1 - perp, a1 - perp, Shade(col, 0.68f));
        }

        // Barrier post on ground tiles only; on a deck tile the parapet is the barrier.
        private void PostBox(int bx, int by, int x, int y, CityStreets.Corners co, MotorwayShape.PostPt p, bool deck)
        {
            if (deck) return;
            var q = Wp(bx, by, p.P);
            // One base height, taken at the post centre, is used for all four corners, so posts
            // stay upright and level on slopes.
            float y0 = SurfY(co, x, y, q.x, q.z, _g) + MotorwayDims.HVerge, s = MotorwayDims.PostSize * 0.5f;
            // The post stops just short of the rail top.
            float h = MotorwayDims.RailTop - 0.0015f;
            var a = new Vector3(q.x - s, y0, q.z - s);
            var b = new Vector3(q.x + s, y0, q.z - s);
            var c = new Vector3(q.x + s, y0, q.z + s);
            var d = new Vector3(q.x - s, y0, q.z + s);
            var up = new Vector3(0, h, 0);
            Face(_bf, a + up, b + up, c + up, d + up, PostC);
            Face(_bf, a, b, b + up, a + up, Shade(PostC, 0.8f));
            Face(_bf, b, c, c + up, b + up, Shade(PostC, 0.7f));
            Face(_bf, c, d, d + up, c + up, Shade(PostC, 0.8f));
            Face(_bf, d, a, a + up, d + up, Shade(PostC, 0.7f));
        }

        // Skirt wall: a slab hanging DeckThickness below the deck edge.
        private void SkirtWall(int bx, int by, int x, int y, CityStreets.Corners co, MotorwayShape.WallSeg w)
        {
            // One quad per segment, from the deck edge at verge height down DeckThickness.
            var a = Wp(bx, by, w.A); var b = Wp(bx, by, w.B);
            float t = MotorwayDims.DeckThickness;
            float y0 = SurfY(co, x, y, a.x, a.z, _g) + MotorwayDims.HVerge;
            float y1 = SurfY(co, x, y, b.x, b.z, _g) + MotorwayDims.HVerge;
            Face(_bf, new Vector3(a.x, y0, a.z), new Vector3(b.x, y1, b.z),
                new Vector3(b.x, y1 - t, b.z), new Vector3(a.x, y0 - t, a.z), Shade(DeckC, 0.72f));
        }

        // Pier column under the deck; skipped when the deck underside is not above its base.
        private void Pier(int bx, int by, int x, int y, CityStreets.Corners co, Vector2 pos)
        {
            var q = Wp(bx, by, pos);
            // The pier top is the deck underside: surface height plus verge lift minus the deck
            // thickness.
            float top = SurfY(co, x, y, q.x, q.z, _g) + MotorwayDims.HVerge - MotorwayDims.DeckThickness;
            // The base sits at the terrain height, kept a little below zero and no lower than -1.5.
            float bot = Mathf.Min(_g.Field != null ? _g.Field.HeightAt(q.x, q.z, false) : -0.3f, -0.02f);
            // For example, terrain at 2.0 gives min(2.0, -0.02) = -0.02 and then a base of -0.05,
            // while terrain at -3 is held at -1.5, giving -1.53.
            bot = Mathf.Max(bot, -1.5f) - 0.03f;
            // Piers that would be shorter than 0.01 are not emitted.
            if (top <= bot + 0.01f) return;
            float s = MotorwayDims.PierSize * 0.5f;
            var a = new Vector3(q.x - s, bot, q.z - s);
            var b = new Vector3(q.x + s, bot, q.z - s);
            var c = new Vector3(q.x + s, bot, q.z + s);
            var d = new Vector3(q.x - s, bot, q.z + s);
            var up = new Vector3(0, top - bot, 0);
            // Four side faces only; the top is hidden under the deck.
            Face(_bf, a, b, b + up, a + up, Shade(PierC, 0.85f));
            Face(_bf, b, c, c + up, b + up, Shade(PierC, 0.7f));
            Face(_bf, c, d, d + up, c + up, Shade(PierC, 0.85f));
            Face(_bf, d, a, a + up, d + up, Shade(PierC, 0.7f));
        }

        // Arm mask for ramp tiles: every road-like cardinal neighbour is an arm; hmask marks the
        // highway ones.
        private int ArmMask(int x, int y, out int hmask)
        {
            // Bits use the same order as BlockMask: 0 N (y - 1), 1 E, 2 S, 3 W. Out-of-map
            // neighbours set nothing.
            int m = 0; hmask = 0;
            var dx = new[] { 0, 1, 0, -1 }; var dy = new[] { -1, 0, 1, 0 };
            for (int e = 0; e < 4; e++)
            {
                int nx = x + dx[e], ny = y + dy[e];
                if (!InB(nx, ny)) continue;
                int k = ny * _size + nx;
                if (_m.Kind[k] == CS.TileKind.Highway) { m |= 1 << e; hmask |= 1 << e; }
                else if (_m.IsRoadLike(k)) m |= 1 << e;
            }
            return m;
        }

        // Ramp tile: ramp shape from its arm mask, road colour blended toward each neighbour.
        private void RampTile(int x, int y)
        {
            int hm;
            int mask = ArmMask(x, y, out hm);
            // RampShape.Get receives both masks, so a tile's layers depend on which of its arms
            // lead to highway.
            var L = RampShape.Get(mask, hm);
            var co = GroundCorners(x, y);
            float vLift = MotorwayDims.HVerge, kLift = MotorwayDims.HKerb, tLift = MotorwayDims.HTarmac;
            Emit(L.Fill, x, y, co, VergeC, 0, 0, vLift, _bs);
            Emit(L.Kerb, x, y, co, KerbC, 0, 0, kLift, _bs);
            // Per-arm surface colour: highway arms are tarmac, other arms take the neighbour's
            // road colour.
            var armCol = new Color32[4];
            var dx = new[] { 0, 1, 0, -1 }; var dy = new[] { -1, 0, 1, 0 };
            for (int e = 0; e < 4; e++)
            {
                if ((mask & (1 << e)) == 0) continue;
                // Highway and OnRamp arms use motorway tarmac, pedestrian streets the dark
                // MainTarmac, and any other road-like neighbour StreetTarmac.
                if ((hm & (1 << e)) != 0) { armCol[e] = TarmacC; continue; }
                // Safe to index because an arm bit is only set for in-map neighbours.
                int k = (y + dy[e]) * _size + x + dx[e];
                var kind = _m.Kind[k];
                armCol[e] = kind == CS.TileKind.PedWide || kind == CS.TileKind.PedNarrow ? MainTarmac
                    : kind == CS.TileKind.OnRamp ? TarmacC : StreetTarmac;
            }
            EmitBlend(L.Road, x, y, co, mask, armCol, tLift, _bs);
            // The flare is lifted 0.0002 above the road layer it overlaps.
            EmitBlend(L.Flare, x, y, co, mask, armCol, tLift + 0.0002f, _bs);
            Emit(L.Mark, x, y, co, MarkC, 0, 0, tLift + 0.0025f, _bd);
            // Pavement edge quads either side of an arm that meets a ground-level street tile.
            for (int e = 0; e < 4; e++)
            {
                // Skirts are added only on non-highway arms whose neighbour is a Road or PedNarrow
                // tile that is not variant 1 and that the streets renderer handles.
                if ((mask & (1 << e)) == 0 || (hm & (1 << e)) != 0) continue;
                int nx = x + dx[e], ny = y + dy[e];
                int k = ny * _size + nx;
                var kind = _m.Kind[k];
                if (kind != CS.TileKind.Road && kind != CS.TileKind.PedNarrow) continue;
                if (_m.Variant[k] == 1 || _r.Streets == null || !_r.Streets.Handles(k)) continue;
                // The two quads per arm run along the tile edge from ±0.246 to ±0.5 from its
                // midpoint, and vertically from 0.02 above the surface to just under the verge
                // height. For the east arm with s = -1 they go from (1, 0.254) to (1, 0).
                const float off = 0.5f * 0.492f;
                for (int s = -1; s <= 1; s += 2)
                {
                    var outV = new[] { new Vector2(0, -1), new Vector2(1, 0), new Vector2(0, 1), new Vector2(-1, 0) }[e];
                    var crossV = new Vector2(-outV.y, outV.x);
                    var o0 = new Vector2(0.5f, 0.5f) + outV * 0.5f + crossV * (s * off);
                    var o1 = new Vector2(0.5f, 0.5f) + outV * 0.5f + crossV * (s * 0.5f);
                    o0 = new Vector2(Mathf.Clamp01(o0.x), Mathf.Clamp01(o0.y));
                    o1 = new Vector2(Mathf.Clamp01(o1.x), Mathf.Clamp01(o1.y));
                    var w0 = new Vector3(_g.X0 + x + o0.x, 0, _g.Z1 - y - o0.y);
                    var w1 = new Vector3(_g.X0 + x + o1.x, 0, _g.Z1 - y - o1.y);
                    float y0 = SurfY(co, x, y, w0.x, w0.z, _g), y1 = SurfY(co, x, y, w1.x, w1.z, _g);
                    Face(_bs, new Vector3(w0.x, y0 + 0.02f, w0.z), new Vector3(w1.x, y1 + 0.02f, w1.z),
                        new Vector3(w1.x, y1 + vLift - 0.002f, w1.z), new Vector3(w0.x, y0 + vLift - 0.002f, w0.z),
                        PaveSkirt);
                }
            }
        }

        // Arm-weighted colour blend: each vertex mixes the arm colours by inverse squared distance
        // to the arm's tile edge.
        private void EmitBlend(CityStreetShape.Layer l, int x, int y, CityStreets.Corners co,
            int arms, Color32[] armCol, float lift, Buf b)
        {
            // Every vertex blends the colours of the arms present, weighting each by 1 / (d +
            // 0.05)^2, where d is the distance to that arm's tile edge: cy for N, 1 - cx for E, 1
            // - cy for S, cx for W.
            if (l == null || l.Idx.Length == 0) return;
            int baseV = b.V.Count;
            for (int i = 0; i < l.Pts.Length; i++)
            {
                float cx = l.Pts[i].x, cy = l.Pts[i].y;
                float r = 0, g = 0, bl = 0, wSum = 0;
                for (int e = 0; e < 4; e++)
                {
                    if ((arms & (1 << e)) == 0) continue;
                    float dist = new[] { cy, 1 - cx, 1 - cy, cx }[e];
                    // At the tile centre with a highway arm N and a street arm S, both weights are
                    // equal and the colour is (119, 120, 125), each channel truncated. At the
                    // north edge the N weight is 400 against about 0.9, so the vertex takes almost
                    // pure tarmac.
                    float wgt = 1f / ((dist + 0.05f) * (dist + 0.05f));
                    r += armCol[e].r * wgt; g += armCol[e].g * wgt; bl += armCol[e].b * wgt; wSum += wgt;
                }
                // With no arms, there are no weights and the vertex falls back to TarmacC.
                var col = wSum > 0 ? new Color32((byte)(r / wSum), (byte)(g / wSum), (byte)(bl / wSum), 255) : TarmacC;
                b.Vert(new Vector3(_g.X0 + x + cx, CityStreets.Plane(co, l.Side[i], cx, cy) + lift,
                    _g.Z1 - y - cy), col, 1, 0.15f);
            }
            for (int i = 0; i < l.Idx.Length; i += 3) b.Tri(baseV + l.Idx[i], baseV + l.Idx[i + 1], baseV + l.Idx[i + 2]);
        }

        // ---------------------------------------------------------------------------------------
        // Colours
        // ---------------------------------------------------------------------------------------
        static readonly Color32 ColumnC = Rgb(122, 128, 136);   // lamp columns and arms
        static readonly Color32 HeadC = Rgb(88, 92, 98);        // lamp heads
        static readonly Color32 GlassC = Rgb(255, 232, 176);    // lit lamp lens
        static readonly Color32 SignBlue = Rgb(16, 70, 148);    // sign field
        static readonly Color32 SignWhite = Rgb(238, 238, 232); // sign border and lettering
        static readonly Color32 GantryC = Rgb(152, 158, 164);   // gantry and sign poles
        static readonly Color32 BackC = Rgb(112, 116, 122);     // steel backing slab behind board
        static readonly Color32 VergeC = Rgb(114, 146, 46);     // grass verge
        static readonly Color32 DeckC = Rgb(168, 166, 158);     // deck concrete
        static readonly Color32 KerbC = Rgb(178, 176, 168);     // concrete kerb
        static readonly Color32 TarmacC = Rgb(98, 100, 106);    // motorway tarmac
        static readonly Color32 MarkC = Rgb(236, 236, 230);     // road markings
        static readonly Color32 SteelC = Rgb(186, 192, 198);    // safety rail steel
        static readonly Color32 PostC = Rgb(132, 136, 142);     // barrier posts
        static readonly Color32 ParapetC = Rgb(176, 174, 166);  // deck parapet concrete
        static readonly Color32 PierC = Rgb(150, 148, 142);     // pier concrete
        static readonly Color32 StreetTarmac = Rgb(140, 141, 144); // ordinary street surface
        static readonly Color32 MainTarmac = Rgb(36, 37, 40);      // pedestrian street surface
        static readonly Color32 PaveSkirt = Rgb(114, 112, 107);    // pavement edge

        // ---------------------------------------------------------------------------------------
        // Minimal stroke font: each glyph is a set of polylines on a 2 x 4 grid.
        // ---------------------------------------------------------------------------------------
        private static class MotorwayFont
        {
            /// <summary>
            /// Maps each character to its polylines; each is a flat array x0, y0, x1, y1 and so on,
            /// in grid units with x from 0 to 2 and y from 0 (bottom) to 4.
            /// </summary>
            static readonly Dictionary<char, float[][]> s_glyph;
            /// <summary>
            /// Each string is one polyline of space-separated "x,y" points.
            /// </summary>
            static void G(char c, params string[] strokes)
            {
                var list = new List<float[]>();
                foreach (var s in strokes)
                {
                    var tok = s.Split(' ');
                    var f = new float[tok.Length * 2];
                    for (int i = 0; i < tok.Length; i++)
                    {
                        var xy = tok[i].Split(',');
                        f[i * 2] = float.Parse(xy[0]); f[i * 2 + 1] = float.Parse(xy[1]);
                    }
                    list.Add(f);
                }
                s_glyph[c] = list.ToArray();
            }
            /// <summary>
            /// Defines A to Z, 0 to 9, '/' and '-' only; other characters, including space, draw
            /// nothing but still take their advance in Line.
            /// </summary>
            static MotorwayFont()
            {
                s_glyph = new Dictionary<char, float[][]>();
                G('A', "0,0 0,3 1,4 2,3 2,0", "0,2 2,2");
                G('B', "0,0 0,4 1,4 2,3 1,2 2,1 1,0 0,0", "0,2 1,2");
                G('C', "2,3 1,4 0,3 0,1 1,0 2,1");
                G('D', "0,0 0,4 1,4 2,3 2,1 1,0 0,0");
                G('E', "2,4 0,4 0,0 2,0", "0,2 1,2");
                G('F', "2,4 0,4 0,0", "0,2 1,2");
                G('G', "2,3 1,4 0,3 0,1 1,0 2,1 2,2 1,2");
                G('H', "0,0 0,4", "2,0 2,4", "0,2 2,2");
                G('I', "1,0 1,4", "0,4 2,4", "0,0 2,0");
                G('J', "2,4 2,1 1,0 0,1");
                G('K', "0,0 0,4", "2,4 0,2 2,0");
                G('L', "0,4 0,0 2,0");
                G('M', "0,0 0,4 1,2 2,4 2,0");
                G('N', "0,0 0,4 2,0 2,4");
                G('O', "0,1 0,3 1,4 2,3 2,1 1,0 0,1");
                G('P', "0,0 0,4 1,4 2,3 1,2 0,2");
                G('Q', "0,1 0,3 1,4 2,3 2,1 1,0 0,1", "1,1 2,0");
                G('R', "0,0 0,4 1,4 2,3 1,2 0,2", "1,2 2,0");
                G('S', "2,3 1,4 0,3 2,1 1,0 0,1");
                G('T', "0,4 2,4", "1,4 1,0");
                G('U', "0,4 0,1 1,0 2,1 2,4");
                G('V', "0,4 1,0 2,4");
                G('W', "0,4 0,0 1,2 2,0 2,4");
                G('X', "0,4 2,0", "2,4 0,0");
                G('Y', "0,4 1,2 2,4", "1,2 1,0");
                G('Z', "0,4 2,4 0,0 2,0");
                G('0', "0,0 0,4 2,4 2,0 0,0", "0,0 2,4");
                G('1', "0,3 1,4 1,0", "0,0 2,0");
                G('2', "0,4 2,4 2,2 0,2 0,0 2,0");
                G('3', "0,4 2,4 2,0 0,0", "0,2 2,2");
                G('4', "0,4 0,2 2,2", "2,4 2,0");
                G('5', "2,4 0,4 0,2 2,2 2,0 0,0");
                G('6', "2,4 0,4 0,0 2,0 2,2 0,2");
                G('7', "0,4 2,4 0,0");
                G('8', "0,0 0,4 2,4 2,0 0,0", "0,2 2,2");
                G('9', "2,0 2,4 0,4 0,2 2,2");
                G('/', "0,0 2,4");
                G('-', "0,2 2,2");
            }

            // One stroke as a quad from (x0, y0) to (x1, y1) in the board plane, extended by half
            // the width at both ends.
            public static void Stroke(Buf b, Vector3 o, Vector3 right, Vector3 up,
                float x0, float y0, float x1, float y1, float w, Color32 col)
            {
                // The direction is normalised; strokes shorter than 1e-6 are dropped.
                var c0 = o + right * x0 + up * y0;
                var c1 = o + right * x1 + up * y1;
                var d = c1 - c0;
                float len = d.magnitude;
                if (len < 1e-6f) return;
                d /= len;
                // The width vector is perpendicular to the stroke within the board plane, built
                // from the stroke's right/up components rotated a quarter turn.
                var across = (right * -(y1 - y0) + up * (x1 - x0));
                across = across.sqrMagnitude > 1e-12f ? across.normalized * (w * 0.5f) : Vector3.zero;
                // Both ends are extended by half the stroke width, so consecutive strokes of a
                // polyline overlap at their joints with no notch.
                c0 -= d * (w * 0.5f); c1 += d * (w * 0.5f);
                int a = b.Vert(c0 - across, col, 0, 0), c = b.Vert(c1 - across, col, 0, 0),
                    e = b.Vert(c1 + across, col, 0, 0), f = b.Vert(c0 + across, col, 0, 0);
                b.Tri(a, c, e); b.Tri(a, e, f);
            }

            // Draws one glyph at the given unit size; unknown characters draw nothing.
            public static void Draw(Buf b, char ch, Vector3 o, Vector3 right, Vector3 up, float unit, Color32 col)
            {
                // Each polyline of k points becomes k - 1 strokes, 0.62 units wide.
                if (!s_glyph.TryGetValue(ch, out var strokes)) return;
                float w = unit * 0.62f; // stroke width
                foreach (var s in strokes)
                    for (int i = 0; i + 3 < s.Length; i += 2)
                        Stroke(b, o, right, up, s[i] * unit, s[i + 1] * unit, s[i + 2] * unit, s[i + 3] * unit, w, col);
            }
        }

        // ---------------------------------------------------------------------------------------
        private class Cell
        {
            public GameObject Go, DetailGo, FurnGo, PoolGo, TextGo;
            public Mesh Surf, Detail, Furn, Pool, Text;
            public MeshRenderer SurfR, DetailR, FurnR, PoolR, TextR;
            /// <summary>
            /// Set in Begin and used by Draw for every distance test.
            /// </summary>
            public Vector3 Centre;
            /// <summary>
            /// Set by End: true when the surface, marking or furniture buffer had vertices.
            /// </summary>
            public bool Any;
            public int TrisSurf, TrisDetail, TrisFurn, TrisPool, TrisText, HighwayTiles, RampTiles;
        }

        /// <summary>
        /// Parallel lists: one colour, one UV (kind, aux) and one UV2 (current tile) per vertex; T0
        /// holds triangle indices into V.
        /// </summary>
        internal class Buf
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Color32> C = new List<Color32>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<Vector2> UV2 = new List<Vector2>();
            public readonly List<int> T0 = new List<int>();
            public Vector2 Tile;
            public void Clear() { V.Clear(); C.Clear(); UV.Clear(); UV2.Clear(); T0.Clear(); }

            /// <summary>
            /// Returns the new vertex's index for use in Tri.
            /// </summary>
            public int Vert(Vector3 p, Color32 c, float kind, float aux)
            {
                V.Add(p); C.Add(c); UV.Add(new Vector2(kind, aux)); UV2.Add(Tile); return V.Count - 1;
            }

            public void Tri(int a, int b, int c) { T0.Add(a); T0.Add(b); T0.Add(c); }

            /// <summary>
            /// The mesh is cleared first, so an empty buffer leaves an empty mesh.
            /// </summary>
            public void Apply(Mesh m)
            {
                m.Clear();
                if (V.Count == 0) return;
                // 16-bit indices go up to 65535, so buffers over 60000 vertices switch to 32-bit
                // indices.
                m.indexFormat = V.Count > 60000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                m.SetVertices(V); m.SetColors(C); m.SetUVs(0, UV); m.SetUVs(1, UV2);
                // Bounds are computed once after the triangles are set, not again on SetTriangles.
                m.SetTriangles(T0, 0, false); m.RecalculateBounds();
            }
        }

        /// <summary>
        /// Mask is the arm mask, Arms its bit count, and Bk the rotation of a bend; Bend, Junction
        /// and Vertical are set by PieceOf.
        /// </summary>
        private struct Piece { public int Mask, Arms, Bk; public bool Bend, Junction, Vertical; }
    }
}
