using System;
using System.IO;
using UnityEngine;

namespace CitySim
{
    /// <summary>
    /// Who owns which plot of this region, kept on the device: who raised a
    /// plot, what they called it, and when — and nothing else.
    ///
    /// One file per seed. Plain JSON.
    /// </summary>
    [Serializable]
    public sealed class RegionState
    {
        public int Version = 1;
        public ulong Seed;
        /// <summary>Name of the first of the player's cities, so "your city"
        /// reads properly once a park holds more than one.</summary>
        public string Mayor = "";
        /// <summary>
        /// Its length must equal the plot count. On load, a mismatch discards the stored record.
        /// </summary>
        public Plot[] Plots = new Plot[0];

        [Serializable]
        public sealed class Plot
        {
            public bool Claimed;
            public string Name = "";
            /// <summary>
            /// The "u" format writes universal sortable time with a trailing Z.
            /// </summary>
            public string FoundedUtc = "";   // ISO round-trip; JsonUtility has no DateTime
        }

        /// <summary>Load the record, or start one. Never throws — called on the
        /// Play path, where a corrupt file must cost the player nothing.</summary>
        public static RegionState LoadOrNew(ulong seed, int plotCount)
        {
            // Stays null when the file is missing or cannot be read.
            RegionState s = null;
            try
            {
                string path = PathFor(seed);
                if (File.Exists(path))
                    s = JsonUtility.FromJson<RegionState>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Region state unreadable, starting fresh: {e.Message}");
            }
            // Any mismatch starts a fresh record, which replaces the file on the next Save.
            if (s == null || s.Seed != seed || s.Plots == null || s.Plots.Length != plotCount)
            {
                s = new RegionState { Seed = seed, Plots = new Plot[plotCount] };
                for (int i = 0; i < plotCount; i++) s.Plots[i] = new Plot();
            }
            return s;
        }

        public void Save()
        {
            // A failed write only logs, so claims survive in memory only.
            try { File.WriteAllText(PathFor(Seed), JsonUtility.ToJson(this, true)); }
            catch (Exception e)
            { Debug.LogWarning($"Region state not saved: {e.Message}"); }
        }

        /// <summary>
        /// plot must be in range and name non-null. Each claim rewrites the whole file.
        /// </summary>
        public void Claim(int plot, string name, string mayor = null)
        {
            // Mayor is set once, from the first claim that supplies one.
            if (string.IsNullOrEmpty(Mayor) && !string.IsNullOrEmpty(mayor)) Mayor = mayor.Trim();
            Plots[plot].Claimed     = true;
            Plots[plot].Name        = name.Trim();
            Plots[plot].FoundedUtc  = DateTime.UtcNow.ToString("u");
            Save();
        }

        public void Delete(int plot)
        {
            // A fresh Plot rather than cleared fields, so every field returns to its default.
            Plots[plot] = new Plot();
            Save();
        }

        public static string PathFor(ulong seed)
            => Path.Combine(Application.persistentDataPath, $"region-{seed}.json");
    }
}
