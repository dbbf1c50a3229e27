/*
 * Builds an island's terrain data on three background threads and lets the caller poll for the
 * result. The first worker creates the height field and then signals a shared event so the other
 * two can start from it. If that field never appears, the other two return at once. Each worker
 * runs through Run, which stores any exception in Error and counts down _running; the last worker
 * to finish sets Done. Callers should wait for Done and check Error before reading the baked
 * fields and timings.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CitySim.Simulation.Region;
using UnityEngine;

namespace CitySim
{
    public sealed class IslandPrebake
    {
        /// <summary>
        /// Count of workers still running. It must equal the number of Run calls in Start, because
        /// Done is set when it reaches zero.
        /// </summary>
        private int _running = 3;
        /// <summary>
        /// Released by the first worker once its height field attempt ends, whether that attempt
        /// succeeded or threw.
        /// </summary>
        private readonly ManualResetEventSlim _fieldReady = new(false);
        public volatile bool Done;
        public Exception Error;
        public RegionHeightField Field;
        public IslandBuilder.ControlBake Control;
        public IslandBuilder.SmoothBake Smooth;
        public IslandBuilder.DepthBake Depth;
        public ForestRenderer.Bake Forest;
        public IslandBuilder.ChunkBake[] Chunks;
        public string TerrainHash;
        /// <summary>
        /// Per-stage durations in milliseconds. MipsMs sums mip generation time from the first and
        /// second workers.
        /// </summary>
        public long FieldMs, ControlMs, SmoothMs, DepthMs, ForestMs, MipsMs, ChunkMs;

        public static IslandPrebake Start(RegionTerrain terrain, ulong seed)
        {
            var p = new IslandPrebake();
            // Texture support and LOD strides are read here, before any thread starts, so the
            // workers only capture plain values.
            bool r16 = SystemInfo.SupportsTextureFormat(
                TextureFormat.R16);
            int stride1 = TerrainLod.Lod1Stride, stride2 = TerrainLod.Lod2Stride;
            p.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    p.Field = new RegionHeightField(terrain);
                    p.FieldMs = sw.ElapsedMilliseconds;
                }
                finally { p._fieldReady.Set(); }
                sw.Restart();
                p.Control = IslandBuilder.ComputeControlMap(p.Field);
                p.ControlMs = sw.ElapsedMilliseconds;
                sw.Restart();
                p.Control.Mips = TextureStripes.MipsColor32(p.Control.Px,
                    p.Control.W, p.Control.H);
                p.MipsMs += sw.ElapsedMilliseconds;
            }, "island height field and control map");
            p.Run(() =>
            {
                p._fieldReady.Wait();
                if (p.Field == null) return;
                var sw = Stopwatch.StartNew();
                p.Smooth = IslandBuilder.ComputeSmoothNormals(p.Field);
                p.SmoothMs = sw.ElapsedMilliseconds;
                sw.Restart();
                p.Smooth.Mips = TextureStripes.MipsHalf2(p.Smooth.Px,
                    p.Smooth.W, p.Smooth.H);
                p.MipsMs += sw.ElapsedMilliseconds;
                sw.Restart();
                p.Depth = IslandBuilder.ComputeDepthMap(p.Field, 1.5f, r16);
                p.DepthMs = sw.ElapsedMilliseconds;
                sw.Restart();
                // Mips are built only when the depth bake produced 16-bit values in V16.
                if (p.Depth.V16 != null)
                    p.Depth.Mips = TextureStripes.MipsU16(p.Depth.V16,
                        p.Depth.W, p.Depth.H);
                p.MipsMs += sw.ElapsedMilliseconds;
                sw.Restart();
                p.Forest = ForestRenderer.Prebuild(p.Field, seed);
                p.ForestMs = sw.ElapsedMilliseconds;
            }, "island normals, depth and trees");
            p.Run(() =>
            {
                p._fieldReady.Wait();
                if (p.Field == null) return;
                var sw = Stopwatch.StartNew();
                p.Chunks = IslandBuilder.ComputeChunkBakes(p.Field, stride1,
                    stride2);
                p.ChunkMs = sw.ElapsedMilliseconds;
                p.TerrainHash = terrain.Hash();
            }, "island terrain chunk meshes");
            return p;
        }

        private void Run(Action work, string name)
        {
            var t = new Thread(() =>
            {
                try { work(); }
                catch (Exception e) { Error = e; }
                finally
                {
                    // The decrement is atomic, so exactly one thread sees zero and sets Done, even
                    // when some workers failed.
                    if (Interlocked.Decrement(ref _running) == 0)
                        Done = true;
                }
            })
            { IsBackground = true, Name = name,
              Priority = System.Threading.ThreadPriority.BelowNormal };
            t.Start();
        }
    }
}
