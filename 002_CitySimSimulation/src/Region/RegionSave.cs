using System;
using System.IO;
using System.Security.Cryptography;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Region
{
    /// <summary>
    /// The region's own file: "CSRG", version, then the tick, the fund with its ledger and each
    /// zone's plot, founding tick and city day, closed by a SHA-256 of everything before it. The
    /// cities are not in it; each has its own save, found through the loader. A file that does not
    /// read back whole and unchanged throws.
    /// </summary>
    public static class RegionSave
    {
        public const int FormatVersion = 1;
        private static readonly byte[] Magic = { (byte)'C', (byte)'S', (byte)'R', (byte)'G' };

        public static byte[] Save(RegionSimulation sim)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
            {
                w.Write(Magic);
                w.Write(FormatVersion);
                w.Write(sim.Tick);
                w.Write(sim.Fund.Balance);
                w.Write(sim.Fund.TotalPaidIn);
                w.Write(sim.Fund.TotalClaimed);
                w.Write(sim.Fund.Ledger.Count);
                foreach (FundEntry e in sim.Fund.Ledger) { w.Write(e.Tick); w.Write(e.Plot); w.Write(e.Amount); }
                w.Write(sim.Zones.Count);
                foreach (RegionZone z in sim.Zones) { w.Write(z.Plot); w.Write(z.FoundedTick); w.Write(z.City.Days); }
            }
            byte[] sum = SHA256.HashData(ms.ToArray());
            ms.Write(sum, 0, sum.Length);
            return ms.ToArray();
        }

        /// <summary>Rebuilds the region from its file, each zone's city from loadCity(plot); a plot whose
        /// city is gone (null) stays open. A city whose save is older than the region file is ticked up
        /// to the day the file recorded, and those ticks are added to advanced.</summary>
        public static RegionSimulation Load(byte[] bytes, GameData data, Func<int, City> loadCity, ref int advanced)
        {
            if (bytes.Length < Magic.Length + 32) throw new InvalidDataException("region file too short");
            int body = bytes.Length - 32;
            byte[] sum = SHA256.HashData(new ReadOnlySpan<byte>(bytes, 0, body));
            for (int i = 0; i < 32; i++)
                if (sum[i] != bytes[body + i]) throw new InvalidDataException("region file damaged or changed");
            for (int i = 0; i < Magic.Length; i++)
                if (bytes[i] != Magic[i]) throw new InvalidDataException("not a region file");
            using var r = new BinaryReader(new MemoryStream(bytes, 0, body));
            r.ReadBytes(Magic.Length);
            if (r.ReadInt32() != FormatVersion) throw new InvalidDataException("region file of another version");

            var sim = new RegionSimulation(data, RegionSettings.FromData(data)) { Tick = r.ReadInt32() };
            sim.Fund.Balance = r.ReadInt64();
            sim.Fund.TotalPaidIn = r.ReadInt64();
            sim.Fund.TotalClaimed = r.ReadInt64();
            int lines = r.ReadInt32();
            for (int i = 0; i < lines; i++) sim.Fund.Ledger.Add(new FundEntry(r.ReadInt32(), r.ReadInt32(), r.ReadInt64()));
            int zones = r.ReadInt32();
            for (int i = 0; i < zones; i++)
            {
                int plot = r.ReadInt32(), founded = r.ReadInt32(), days = r.ReadInt32();
                City city = loadCity(plot);
                if (city == null) continue;
                advanced += sim.CatchUp(city, days);
                sim.Add(new RegionZone(plot, founded, city));
            }
            if (r.BaseStream.Position != body) throw new InvalidDataException("region file has trailing data");
            return sim;
        }
    }
}
