using System.Collections.Generic;
using UnityEngine;

namespace CitySim
{
    /// <summary>
    /// The plot grid, drawn as real line geometry draped on the terrain — in the
    /// renderer, not the UI, so it behaves in 3-D: it sits behind tall buildings,
    /// tilts on the slopes and vanishes when the camera is flat.
    ///
    /// Every plot is always outlined (a faint lattice) and the one under the
    /// cursor picks up a bright loop. A claimed plot keeps a loop of its own.
    ///
    /// The lines stand a little proud of the ground so they never sink into it.
    /// </summary>
    public sealed class PlotOverlay : MonoBehaviour
    {
        /// <summary>
        /// Cols, Rows and PlotSize are read by Build, which sizes the claimed loops to Cols*Rows.
        /// The grid spans Cols*PlotSize by Rows*PlotSize world units, so 3×2 plots of 256 cover 768
        /// by 512.
        /// </summary>
        public int Cols = 3;
        public int Rows = 2;
        public int PlotSize = 256;

        public RegionHeightField Field;
        /// <summary>One material shared by every line — unlit otherwise, and the
        /// lines would pick up shadows from the terrain scenery.</summary>
        public Material LineMaterial;
        /// <summary>
        /// Receives the zero-based plot index. It fires on the mouse release, only over a plot and
        /// only while left Control is up.
        /// </summary>
        public System.Action<int> PlotClicked;
        public int Hovered = -1;       // -1, or the plot the cursor is over
        public System.Func<bool> HoverBlocked;   // platform open, card open, clearance
        /// <summary>
        /// A null delegate, or a null or empty result, falls back to "Plot n".
        /// </summary>
        public System.Func<int, string> NameOf; // real city name_social, else null

        readonly List<LineRenderer> _grid = new List<LineRenderer>();
        LineRenderer[] _claimed;     // one bright loop per city, shown only when claimed

        /// <summary>While one city owns the screen the overlay stops raycasting,
        /// so a click cannot reach a city behind it.</summary>
        public bool Locked;          // platform is showing one city: lines off, block clicks
        /// <summary>
        /// Update also clears Hovered every frame while this is set.
        /// </summary>
        public bool Suppressed;      // a card is open: clicks blocked, lines stay
        float _alpha = 1f;           // everything's master dimming

        /// <summary>The style every line was built from, so the colour can move
        /// while the alpha is down without the two fighting over it.</summary>
        readonly Dictionary<LineRenderer, Color> _baseColour = new Dictionary<LineRenderer, Color>();
        bool[] _isClaimed;
        LineRenderer _hover;

        /// <summary>
        /// Call once, after Field and LineMaterial are set, because every vertex is draped through
        /// Field. A second call appends a second lattice to _grid.
        /// </summary>
        public void Build()
        {
            Color line = new Color(0.60f, 0.85f, 1f, 0.75f);       // the lattice
            Color hole = new Color(0.75f, 0.92f, 1f, 1f);          // outer boundary + corners

            // Inner grid: one line per boundary, running the full extent.
            for (int i = 1; i < Cols; i++)
                _grid.Add(MakeLine($"Divider V{i}", i * PlotSize, 0, i * PlotSize, Rows * PlotSize, 5, line));
            for (int j = 1; j < Rows; j++)
                _grid.Add(MakeLine($"Divider H{j}", 0, j * PlotSize, Cols * PlotSize, j * PlotSize, 5, line));

            float w = Cols * PlotSize, d = Rows * PlotSize;
            _grid.Add(MakeLine("Frame left", 0, 0, 0, d, 9, hole));
            _grid.Add(MakeLine("Frame right", w, 0, w, d, 9, hole));
            _grid.Add(MakeLine("Frame bottom", 0, 0, w, 0, 9, hole));
            _grid.Add(MakeLine("Frame top", 0, d, w, d, 9, hole));

            // Corner marks, short, so the lattice reads as a grid of plots
            // rather than a net. Centred on the grid's corners.
            float arm = PlotSize * 0.1f;
            foreach (float x in new[] { 0f, w })
            foreach (float z in new[] { 0f, d })
            {
                // The signs point both arms inward along the frame. At corner (w, 0) the arms run
                // toward x = w - arm and z = +arm, and arm is 25.6 for 256-unit plots.
                float sx = x == 0 ? 1 : -1, sz = z == 0 ? 1 : -1;
                _grid.Add(MakeLine("Corner x", x, z, x + sx * arm, z, 15, Color.white));
                _grid.Add(MakeLine("Corner z", x, z, x, z + sz * arm, 15, Color.white));
            }

            // The hover loop is one shared line renderer, re-pointed each frame.
            _hover = MakeLoop("Hover", new Color(1f, 0.88f, 0.35f, 1f), 14);
            // Stays hidden until Update finds a plot under the cursor.
            _hover.gameObject.SetActive(false);

            // A bright loop per city, only ever shown when that city is
            // the player's own. All of them up front: the count is fixed, so
            // nothing needs building later and nothing allocates.
            _claimed = new LineRenderer[Cols * Rows];
            // The loop is laid out once here, because a claimed plot's outline never moves.
            for (int k = 0; k < _claimed.Length; k++)
            {
                _claimed[k] = MakeLoop($"Claimed {k}", new Color(0.45f, 0.75f, 1f, 1f), 12);
                SetLoop(_claimed[k], k);
                _claimed[k].gameObject.SetActive(false);
            }
        }

        /// <summary>One city entered or left on its own. Other lines stay hidden:
        /// the overlay is for choosing a plot, not decorating the world, and a
        /// lit grid per city would defeat handing one city over.</summary>
        public void SetCity(int index)
        {
            // A negative index unlocks. Unlocking restores width 12 but leaves every claimed loop
            // hidden until SetAlpha or SetClaimed shows it again.
            Locked = index >= 0;
            // The lattice shows only when unlocked and not faded out.
            foreach (var lr in _grid) lr.gameObject.SetActive(!Locked && _alpha > 0.001f);
            _hover.gameObject.SetActive(false);
            for (int k = 0; k < _claimed.Length; k++)
            {
                bool mine = Locked ? k == index : false;
                _claimed[k].gameObject.SetActive(mine);
                float w = Locked ? 1.4f : 12f;
                _claimed[k].startWidth = w; _claimed[k].endWidth = w;
            }
        }

        public void SetAlpha(float a)
        {
            // Colours are rebuilt from the stored base each time, so fades never compound. A base
            // alpha of 0.75 reads 0.375 at 0.5 and 0.75 again at 1.
            _alpha = Mathf.Clamp01(a);
            foreach (var kv in _baseColour)
            {
                // Destroyed renderers compare equal to null in Unity and are skipped.
                if (kv.Key == null) continue;
                Color c = kv.Value; c.a *= _alpha;
                kv.Key.startColor = c; kv.Key.endColor = c;
            }
            // While locked, colours still follow the alpha, but visibility stays as SetCity left
            // it.
            if (Locked) return;   // a handed-over city owns the lines
            foreach (var lr in _grid) lr.gameObject.SetActive(_alpha > 0.001f);
            // _isClaimed exists only after the first SetClaimed.
            if (_claimed != null && _isClaimed != null)
                for (int k = 0; k < _claimed.Length; k++)
                    _claimed[k].gameObject.SetActive(_isClaimed[k] && _alpha > 0.001f);
        }

        public void SetClaimed(int index, bool claimed)
        {
            // Ignored before Build and for indices outside the grid.
            if (_claimed == null || index < 0 || index >= _claimed.Length) return;
            if (_isClaimed == null) _isClaimed = new bool[_claimed.Length];
            _isClaimed[index] = claimed;
            // A locked view shows the loop even at zero alpha.
            _claimed[index].gameObject.SetActive(claimed && (_alpha > 0.001f || Locked));
        }

        // ---- geometry ---------------------------------------------------

        LineRenderer MakeLine(string name, float x0, float z0, float x1, float z1, float width, Color c)
        {
            var lr = NewLine(name, width, c);
            // Subdivide so the line follows the terrain instead of cutting across
            // a ridge in a straight chord.
            int steps = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(z1 - z0)) / 2f);
            // One segment per 2 units along the longer axis, with a floor of two. A 512-unit
            // divider gets 256 segments and 257 vertices.
            steps = Mathf.Max(steps, 2);
            lr.positionCount = steps + 1;
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                lr.SetPosition(i, Drape(Mathf.Lerp(x0, x1, t), Mathf.Lerp(z0, z1, t)));
            }
            return lr;
        }

        LineRenderer MakeLoop(string name, Color c, float width)
        {
            var lr = NewLine(name, width, c);
            lr.loop = false;   // loop flag on a LineRenderer bridges with a straight
                               // segment, which lies over ridges. We close it by
                               // hand instead, in SetLoop, with the same draping
                               // the plot grid uses.
            return lr;
        }

        LineRenderer NewLine(string name, float width, Color c)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            _baseColour[lr] = c;            // so SetAlpha scales it, not the brightness
            // The shared material keeps every line on one material rather than an instance each.
            lr.sharedMaterial = LineMaterial;
            lr.startWidth = width; lr.endWidth = width;
            lr.startColor = c; lr.endColor = c;
            lr.useWorldSpace = true;
            // View alignment turns the strip toward the camera, so the width stays visible at
            // grazing angles.
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>A point on the terrain, raised off the surface. An unlit line
        /// exactly on the ground is indistinguishable from it; the lift keeps one
        /// plot clearly set off from its neighbours even along a ridge.</summary>
        Vector3 Drape(float x, float z)
        {
            // The floor of 0.05 comes before the 0.35 lift. Ground at -2 draws at 0.40, and ground
            // at 3 draws at 3.35.
            float y = Field.HeightAt(x, z) ;
            // Ground below the water line is lifted to it first, so the trace
            // shows over the water rather than hiding under it.
            return new Vector3(x, Mathf.Max(y, 0.05f) + 0.35f, z);
        }

        // ---- which plot is which ----------------------------------------

        /// <summary>Centre of plot <paramref name="index"/> in world space, y=0.
        /// Plot 1 is top-left and the index runs across then down, the same way
        /// the list under the picker reads.</summary>
        public Vector3 PlotCentre(int index)
        {
            // Row 0 is the highest z. With 3×2 plots of 256, index 4 is col 1, row 1, centred at
            // (384, 0, 128).
            int col = index % Cols, row = index / Cols;
            return new Vector3((col + 0.5f) * PlotSize, 0f,
                               (Rows - row - 0.5f) * PlotSize);
        }

        /// <summary>The plot's name — its real one once a city sits there, else
        /// just its number.</summary>
        public string PlotName(int index)
        {
            string n = NameOf != null ? NameOf(index) : null;
            // The displayed number is one-based.
            return string.IsNullOrEmpty(n) ? "Plot " + (index + 1) : n;
        }

        // ---- hover -------------------------------------------------------

        void Update()
        {
            // Returns without clearing Hovered, which keeps its last value.
            if (Locked) { return; }   // the world they are looking at isn't ours
            if (Suppressed)
            {
                // Clear, don't just stop drawing: a card belongs to the plot it
                // was opened from, and a second one must not spring up because
                // the mouse happened to be hovering when we suppressed.
                if (_hover != null) _hover.gameObject.SetActive(false);
                Hovered = -1; return;
            }
            // Before Build, or with no main camera, nothing is updated this frame.
            if (Camera.main == null || Field == null || _hover == null) return;
            // Reset every frame, so a ray that misses the grid reads as no plot.
            Hovered = -1;

            if (HoverBlocked != null && HoverBlocked()) { ShowHover(-1); return; }

            if (Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit))
            {
                int col = Mathf.FloorToInt(hit.x / PlotSize);
                // Flips z into the top-down row order. With 2 rows, z = 300 falls in row 0.
                int row = Rows - 1 - Mathf.FloorToInt(hit.z / PlotSize);
                // Raycast can return points in its 20-unit margin, and these map to no plot.
                if (col >= 0 && col < Cols && row >= 0 && row < Rows)
                    Hovered = row * Cols + col;
            }
            ShowHover(Hovered);

            if (Hovered >= 0 && Input.GetMouseButtonUp(0) && !Input.GetKey(KeyCode.LeftControl))
                PlotClicked?.Invoke(Hovered);
        }

        void ShowHover(int index)
        {
            if (index < 0) { _hover.gameObject.SetActive(false); return; }
            _hover.gameObject.SetActive(true);
            SetLoop(_hover, index);
        }

        void SetLoop(LineRenderer lr, int index)
        {
            // Same index layout as PlotCentre and PlotRect.
            int col = index % Cols, row = index / Cols;
            float x0 = col * PlotSize, x1 = x0 + PlotSize;
            float z1 = (Rows - row) * PlotSize, z0 = z1 - PlotSize;

            // Four runs, each subdivided the same way the grid lines are, so the
            // loop hugs the ground rather than floating over the hollow its
            // corners cut.
            var pts = new List<Vector3>();
            // Each run takes 8-unit steps, so it ends exactly on the corner only when PlotSize is
            // a multiple of 8. At 256 that is 33 points per side, with each corner repeated where
            // two runs meet.
            for (int s = 0; s <= PlotSize; s += 8) pts.Add(Drape(x0 + s, z0));
            for (int s = 0; s <= PlotSize; s += 8) pts.Add(Drape(x1, z0 + s));
            for (int s = 0; s <= PlotSize; s += 8) pts.Add(Drape(x1 - s, z1));
            for (int s = 0; s <= PlotSize; s += 8) pts.Add(Drape(x0, z1 - s));

            lr.positionCount = pts.Count;
            lr.SetPositions(pts.ToArray());
        }

        /// <summary>The bounds of plot <paramref name="index"/>, in world
        /// space, as (minX, minZ, maxX, maxZ). Used to tell whether a point
        /// belongs to its plot.</summary>
        public Vector4 PlotRect(int index)
        {
            int col = index % Cols, row = index / Cols;
            float x0 = col * PlotSize, x1 = x0 + PlotSize;
            float z1 = (Rows - row) * PlotSize, z0 = z1 - PlotSize;
            return new Vector4(x0, z0, x1, z1);
        }

        /// <summary>Where a screen ray meets the terrain. Marches the height
        /// field rather than testing every mesh — the surface is a height field,
        /// so the first point under the ray is the hit.</summary>
        public bool Raycast(Ray ray, out Vector3 hit)
        {
            // hit is zero whenever the result is false.
            hit = Vector3.zero;
            if (Field == null) return false;
            // The march is capped at 2.5 region widths in 2-unit steps, so relief narrower than a
            // step can be passed over.
            float far = Field.RegionWidth * 2.5f;
            const float step = 2f;
            // prev starts positive, so a ray that begins at or below the surface hits at its
            // origin.
            float prev = 1f;
            for (float t = 0f; t < far; t += step)
            {
                Vector3 p = ray.origin + ray.direction * t;
                // Samples more than 20 units outside the field are skipped.
                if (p.x < -20f || p.z < -20f || p.x > Field.RegionWidth + 20f || p.z > Field.RegionDepth + 20f)
                {
                    // Past 50 units, leaving the field resets prev, so the next in-bounds sample
                    // at or below ground counts as a crossing.
                    if (t > 50f) prev = 1f; continue;
                }
                // Ground below 0 reads as 0, so clicks over water land on the water plane. Margin
                // samples read the clamped edge height.
                float surface = Mathf.Max(0f, Field.HeightAt(
                    Mathf.Clamp(p.x, 0, Field.RegionWidth), Mathf.Clamp(p.z, 0, Field.RegionDepth)));
                float dif = p.y - surface;
                // The first sample to drop from above to at or below the surface is returned as
                // the hit, up to one step past the true crossing.
                if (dif <= 0f && prev > 0f) { hit = p; return true; }
                prev = dif;
            }
            return false;
        }
    }
}
