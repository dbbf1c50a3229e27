using System;
using System.Security.Cryptography;

namespace CitySim.Simulation.Region
{
    /// <summary>
    /// The whole island: Width x Height cells, (Width+1) x (Height+1) corner heights (0..255),
    /// per-cell water (0 land, 1 salt sea, 2 fresh water) and trees, all row-major.
    /// </summary>
    public sealed class RegionTerrain
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int[] Heights;
        public readonly byte[] Water;
        public readonly bool[] Trees;
        /// <summary>One entry per cell when present (fresh water before erosion and smoothing); null when absent.</summary>
        public bool[] FreshMask;
        public int SeaLevel;
        public ulong Seed { get; set; }
        /// <summary>The 0-based generation attempt that produced this island.</summary>
        public int Attempt { get; set; }

        public RegionTerrain(int width, int height)
        {
            Width = width;
            Height = height;
            Heights = new int[(width + 1) * (height + 1)];
            Water = new byte[width * height];
            Trees = new bool[width * height];
        }

        /// <summary>The (plotSize+1)^2 corner heights of one plot, row-major like CityMap.CornerHeights.</summary>
        public int[] PlotCorners(int plotCol, int plotRow, int plotSize)
        {
            int n = plotSize + 1;
            var corners = new int[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    corners[y * n + x] = Heights[(plotRow * plotSize + y) * (Width + 1) + plotCol * plotSize + x];
            return corners;
        }

        /// <summary>SHA-256 over the island's content, as 64 lowercase hex characters.</summary>
        public string Hash()
        {
            using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            sha.AppendData(BitConverter.GetBytes(Width));
            sha.AppendData(BitConverter.GetBytes(Height));
            sha.AppendData(BitConverter.GetBytes(SeaLevel));
            sha.AppendData(BitConverter.GetBytes(Seed));
            var bytes = new byte[Heights.Length];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)Heights[i];
            sha.AppendData(bytes);
            sha.AppendData(Water);
            bytes = new byte[Trees.Length];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)((Trees[i] ? 1 : 0) | (FreshMask != null && FreshMask[i] ? 2 : 0));
            sha.AppendData(bytes);
            sha.AppendData(new[] { (byte)(FreshMask != null ? 1 : 0) });
            return BitConverter.ToString(sha.GetHashAndReset()).Replace("-", "").ToLowerInvariant();
        }
    }
}
