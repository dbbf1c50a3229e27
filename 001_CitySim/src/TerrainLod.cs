using System.Collections.Generic;
using UnityEngine;

namespace CitySim
{
    // Coarser meshes at distance: each terrain chunk swaps between its fine mesh and two
    // coarser ones by its distance to the camera. Graded chunks always keep the fine mesh.
    public sealed class TerrainLod : MonoBehaviour
    {
        const float Hysteresis = 0.06f;

        public static float Lod1Distance = 500f;
        public static float Lod2Distance = 1000f;
        public static bool Enabled = true;
        public static int Lod1Stride = 2;
        public static int Lod2Stride = 4;
        public static float BuildBudgetMs = 2.5f; // per frame

        public static int Builds;
        public static double BuildMs;

        public RegionHeightField Field;
        readonly List<Chunk> _chunks = new List<Chunk>();
        readonly List<Chunk> _stale = new List<Chunk>(); // chunks whose coarse meshes still need rebuilding

        sealed class Chunk
        {
            public MeshFilter Filter;
            public Mesh Fine;
            public Bounds Bounds;
            public int Ox, Oz, Qx, Qz;
            public int Level;                 // 0 = fine
            public Mesh[] Coarse = new Mesh[2];
            public int GradedSeen = -1;       // GradedCount that GradedNow was computed for
            public bool GradedNow;
        }

        public void Add(MeshFilter filter, Mesh fine, int ox, int oz, int qx, int qz, Mesh coarse1 = null, Mesh coarse2 = null)
        {
            var c = new Chunk { Filter = filter, Fine = fine, Ox = ox, Oz = oz, Qx = qx, Qz = qz,
                Bounds = fine.bounds };
            // Expand adds 2 to the box height (1 above, 1 below). Distances are measured to this
            // box, so a camera inside it is at 0.
            c.Bounds.Expand(new Vector3(0f, 2f, 0f));
            _chunks.Add(c);
            // Built here unless already built elsewhere and handed in.
            c.Coarse[0] = coarse1 != null ? coarse1 : IslandBuilder.BuildChunk(Field, ox, oz, qx, qz, Lod1Stride, true);
            c.Coarse[1] = coarse2 != null ? coarse2 : IslandBuilder.BuildChunk(Field, ox, oz, qx, qz, Lod2Stride, true);
        }

        // A chunk got a new fine mesh: its old coarse meshes are dropped and rebuilt later within the budget.
        public void Replaced(MeshFilter filter, Mesh fine)
        {
            foreach (var c in _chunks)
            {
                if (c.Filter != filter) continue;
                // The old fine mesh is destroyed unless the same one is handed in again.
                if (c.Fine != null && c.Fine != fine) Object.Destroy(c.Fine);
                c.Fine = fine;
                c.Bounds = fine.bounds;
                c.Bounds.Expand(new Vector3(0f, 2f, 0f));
                for (int i = 0; i < c.Coarse.Length; i++)
                    if (c.Coarse[i] != null) { Object.Destroy(c.Coarse[i]); c.Coarse[i] = null; }
                // The chunk shows the fine mesh until its coarse ones exist. LateUpdate may still
                // build one on demand if the chunk needs it first.
                c.Level = 0;
                filter.sharedMesh = fine;
                // The Contains check keeps a chunk replaced twice from being queued twice.
                if (!_stale.Contains(c)) _stale.Add(c);
                return;
            }
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 p = cam.transform.position;
            var budget = System.Diagnostics.Stopwatch.StartNew();

            foreach (var c in _chunks)
            {
                int want = 0;
                if (Enabled)
                {
                    float d = Mathf.Sqrt(c.Bounds.SqrDistance(p));
                    // a chunk already at a level leaves it a little closer than it entered
                    float l1 = Lod1Distance * (c.Level >= 1 ? 1f - Hysteresis : 1f);
                    float l2 = Lod2Distance * (c.Level >= 2 ? 1f - Hysteresis : 1f);
                    want = d > l2 ? 2 : d > l1 ? 1 : 0;
                    // A graded chunk stays fine whatever its distance.
                    if (want > 0 && Graded(c)) want = 0;
                }
                if (want != c.Level)
                {
                    if (want == 0) { c.Level = 0; c.Filter.sharedMesh = c.Fine; }
                    else
                    {
                        int k = want - 1;
                        if (c.Coarse[k] == null)
                        {
                            // Once the budget is spent, the chunk keeps its current mesh and
                            // retries next frame. The check comes before the build, so one build
                            // can run past the budget.
                            if (budget.Elapsed.TotalMilliseconds > BuildBudgetMs) continue;
                            var build = System.Diagnostics.Stopwatch.StartNew();
                            c.Coarse[k] = IslandBuilder.BuildChunk(Field, c.Ox, c.Oz, c.Qx, c.Qz,
                                want == 1 ? Lod1Stride : Lod2Stride, true);
                            Builds++; BuildMs += build.Elapsed.TotalMilliseconds;
                        }
                        c.Level = want;
                        c.Filter.sharedMesh = c.Coarse[k];
                    }
                }
            }
            // Rebuild the coarse meshes of replaced chunks with what is left of the budget.
            for (int i = 0; i < _stale.Count && budget.Elapsed.TotalMilliseconds < BuildBudgetMs; )
            {
                var c = _stale[i];
                bool done = true;
                for (int k = 0; k < 2; k++)
                    if (c.Coarse[k] == null)
                    {
                        if (budget.Elapsed.TotalMilliseconds >= BuildBudgetMs) { done = false; break; }
                        var build = System.Diagnostics.Stopwatch.StartNew();
                        c.Coarse[k] = IslandBuilder.BuildChunk(Field, c.Ox, c.Oz, c.Qx, c.Qz,
                            k == 0 ? Lod1Stride : Lod2Stride, true);
                        Builds++; BuildMs += build.Elapsed.TotalMilliseconds;
                    }
                // i advances only past an unfinished chunk, because removal shifts the next chunk
                // into i.
                if (done) _stale.RemoveAt(i); else i++;
            }
        }

        // Whether any tile of the chunk is graded; recomputed only when the graded count changes.
        bool Graded(Chunk c)
        {
            int n = Field.GradedCount;
            if (n == 0) return false;
            // The answer is cached per graded count, so the tile scan reruns only when that count
            // changes.
            if (n == c.GradedSeen) return c.GradedNow;
            c.GradedSeen = n;
            c.GradedNow = false;
            // Scans Qx by Qz tiles from (Ox, Oz); the first graded tile ends the scan.
            for (int k = 0; k < c.Qz; k++)
                for (int j = 0; j < c.Qx; j++)
                    if (Field.IsGradedTile(c.Ox + j, c.Oz + k)) { c.GradedNow = true; return true; }
            return false;
        }
    }
}
