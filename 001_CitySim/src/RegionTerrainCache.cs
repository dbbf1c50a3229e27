/*
 * Stores a generated island terrain in one binary file per seed under the persistent data path and
 * reads it back. Save writes a header (magic, format version, seed, key, content hash), then the
 * size, sea level and attempt, then per-cell heights, water, trees and an optional fresh mask. It
 * writes to a temporary file and moves that into place. TryLoad reads the same fields in the same
 * order and returns null with a reason on any mismatch, short read or exception. It returns the
 * terrain only when its recomputed Hash equals the stored one. Both calls need a key built by Key
 * from the same options text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CitySim.Simulation.Region;
using UnityEngine;

namespace CitySim
{
    // The whole island, exactly as the generator left it, on disk.
    // The key carries the generator version and the engine build, so a rebuilt
    // generator can never be answered with this one's numbers.
    public static class RegionTerrainCache
    {
        const uint Magic = 0x43535431;   // "CST1"
        const int Version = 1;

        public static string PathFor(ulong seed) =>
            Path.Combine(Application.persistentDataPath, "island-cache-" + seed + ".bin");

        // Generator version, the build of the generator's module and a hash of the options.
        public static string Key(string optionsText)
        {
            // ModuleVersionId is a GUID that changes with each build of the generator's assembly,
            // and "N" prints it as 32 hex digits without dashes, so any rebuild changes the key
            // and TryLoad rejects older files.
            string build = typeof(RegionGenerator).Assembly.ManifestModule.ModuleVersionId.ToString("N");
            using var sha = SHA256.Create();
            // BitConverter.ToString gives dash-separated byte pairs; with the dashes removed, the
            // first 16 hex digits (8 bytes of the SHA-256) are kept in lower case, giving "g", the
            // version, "-", 32 hex digits, "-", 16 hex digits.
            return "g" + RegionGenerator.Version + "-" + build + "-"
                + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(optionsText)))
                    .Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }

        /// <summary>
        /// Any null return is a cache miss with a short reason in why. The reads below must mirror
        /// Save's writes field by field.
        /// </summary>
        public static RegionTerrain TryLoad(ulong seed, string key, out string why)
        {
            why = "";
            string path = PathFor(seed);
            if (!File.Exists(path)) { why = "no cache file"; return null; }
            try
            {
                using var r = new BinaryReader(File.OpenRead(path));
                // The magic and format version are checked before anything else, so a file in
                // another layout is rejected before its fields are read in the wrong order.
                if (r.ReadUInt32() != Magic || r.ReadInt32() != Version) { why = "format changed"; return null; }
                if (r.ReadUInt64() != seed) { why = "other seed"; return null; }
                if (r.ReadString() != key) { why = "generator or options changed"; return null; }
                // The stored hash is read here but compared only after the whole terrain has been
                // rebuilt from the file.
                string hash = r.ReadString();

                int w = r.ReadInt32(), h = r.ReadInt32();
                // The initializer reads SeaLevel before Attempt, matching Save's write order, and
                // the array lengths used below come from the terrain built from w and h.
                var t = new RegionTerrain(w, h) { Seed = seed, SeaLevel = r.ReadInt32(), Attempt = r.ReadInt32() };
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
                // each block's length is checked to catch a short file.
                var heights = r.ReadBytes(t.Heights.Length);
                if (heights.Length != t.Heights.Length) { why = "truncated"; return null; }
                for (int i = 0; i < heights.Length; i++) t.Heights[i] = heights[i];
                var water = r.ReadBytes(t.Water.Length);
                if (water.Length != t.Water.Length) { why = "truncated"; return null; }
                // Water is stored as raw bytes, just as Save writes the array directly.
                Buffer.BlockCopy(water, 0, t.Water, 0, water.Length);
                var trees = r.ReadBytes(t.Trees.Length);
                if (trees.Length != t.Trees.Length) { why = "truncated"; return null; }
                for (int i = 0; i < trees.Length; i++) t.Trees[i] = trees[i] != 0;
                // This flag, written by Save, says whether a fresh mask follows; the mask has one
                // byte per water cell.
                if (r.ReadBoolean())
                {
                    var fresh = r.ReadBytes(t.Water.Length);
                    if (fresh.Length != t.Water.Length) { why = "truncated"; return null; }
                    t.FreshMask = new bool[fresh.Length];
                    for (int i = 0; i < fresh.Length; i++) t.FreshMask[i] = fresh[i] != 0;
                }
                // The file is trusted only if its own numbers hash to what it says.
                if (t.Hash() != hash) { why = "hash mismatch"; return null; }
                return t;
            }
            catch (Exception ex) { why = "unreadable: " + ex.Message; return null; }
        }

        /// <summary>
        /// Overwrites any earlier file for the terrain's seed, and never throws.
        /// </summary>
        public static void Save(RegionTerrain t, string key)
        {
            try
            {
                string path = PathFor(t.Seed);
                string tmp = path + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var w = new BinaryWriter(File.Create(tmp)))
                {
                    // The header order here is the order TryLoad checks it in; the hash is taken
                    // from the terrain as it is saved.
                    w.Write(Magic); w.Write(Version); w.Write(t.Seed); w.Write(key); w.Write(t.Hash());
                    w.Write(t.Width); w.Write(t.Height); w.Write(t.SeaLevel); w.Write(t.Attempt);
                    var heights = new byte[t.Heights.Length];
                    // One byte per height cell, which TryLoad copies back into Heights.
                    for (int i = 0; i < heights.Length; i++) heights[i] = (byte)t.Heights[i];
                    w.Write(heights);
                    w.Write(t.Water);
                    var trees = new byte[t.Trees.Length];
                    // Booleans are written as 0 or 1, and TryLoad reads any nonzero byte as true.
                    for (int i = 0; i < trees.Length; i++) trees[i] = (byte)(t.Trees[i] ? 1 : 0);
                    w.Write(trees);
                    w.Write(t.FreshMask != null);
                    if (t.FreshMask != null)
                    {
                        var fresh = new byte[t.FreshMask.Length];
                        for (int i = 0; i < fresh.Length; i++) fresh[i] = (byte)(t.FreshMask[i] ? 1 : 0);
                        w.Write(fresh);
                    }
                }
                // written whole, then moved into place, so a crash never leaves half a file
                if (File.Exists(path)) File.Delete(path);
                // File.Move throws if the destination exists, so the old file is deleted first.
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // A missing cache is a slower start, not a broken one.
                Debug.LogWarning("Island cache not saved: " + ex.Message);
            }
        }
    }
}
