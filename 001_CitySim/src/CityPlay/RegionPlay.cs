using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using UnityEngine;

namespace CitySim.CityPlay {
    /// <summary>The region level in the playable game: one RegionSimulation over the play field, with every
    /// claimed plot's city in memory and saved in turn beside the region's own file.</summary>
    public sealed class RegionPlay {
        public readonly RegionSimulation Sim;
        public readonly GameData Data;
        public readonly ulong Seed;
        public bool NoSave;
        Task _saving;
        bool _saveQueued;

        RegionPlay(RegionSimulation sim, GameData data, ulong seed) {
            Sim = sim;
            Data = data;
            Seed = seed;
        }

        /// <summary>
        /// Seed 42 gives "play-42-region.bin" in the save directory.
        /// </summary>
        public static string RegionPath(ulong seed) { return Path.Combine(CityGame.SaveDirectory, "play-" + seed + "-region.bin"); }

        /// <summary>The editor's region map: the play field and its centres, never saved to disc.</summary>
        public static RegionPlay Preview(ulong seed) {
            GameData data = CityGame.LoadData();
            return new RegionPlay(new RegionSimulation(data, RegionSettings.FromData(data)), data, seed) { NoSave = true };
        }

        /// <summary>Load the region's file and every claimed plot's city; a plot whose city is gone stays
        /// open until founded again. The region reads the play's settings on its next run. A region file
        /// that will not load (missing pieces, changed order of things in the data) is not a reason to
        /// stop the game: it is set aside and the region is rebuilt from the city saves that are there.</summary>
        public static RegionPlay Open(ulong seed, RegionState state) {
            GameData data = CityGame.LoadData();
            RegionSimulation sim = null;
            int advanced = 0;
            string path = RegionPath(seed);
            if (File.Exists(path)) {
                // Each plot's city is loaded through LoadCity. The ticks cities were brought
                // forward by are summed into advanced.
                try { sim = RegionSave.Load(File.ReadAllBytes(path), data, plot => LoadCity(seed, plot, data), ref advanced); }
                catch(Exception e) {
                    Debug.LogWarning("Region file unreadable, rebuilding the region from the city saves: " + e.Message);
                    // A partly built simulation is dropped, so the region starts fresh from the
                    // data.
                    sim = null;
                }
            }
            if(sim == null) sim = new RegionSimulation(data, RegionSettings.FromData(data));
            // Claimed plots the region file did not hold are added from their city saves, which is
            // every claimed plot when the file was rebuilt. A plot with no readable save stays
            // open.
            for(int p = 0; p < state.Plots.Length; p++)
                if(state.Plots[p].Claimed && sim.ZoneAt(p) == null) {
                    City c = LoadCity(seed, p, data);
                    if(c != null) { int adv; sim.AddExisting(p, 0, c, out adv); advanced += adv; }
                }
            RegionPlay r = new RegionPlay(sim, data, seed);
            if(advanced > 0) r.OpenNotice = "Cities from older saves were brought up to the region's date (" + advanced + " ticks).";
            return r;
        }

        /// <summary>"" when this founding left no open note, else the line opening the city screen shows.</summary>
        public string OpenNotice = "";

        static City LoadCity(ulong seed, int plot, GameData data) {
            string path = CityGame.SavePath(seed, plot);
            if(!File.Exists(path)) return null;
            try {
                CityGame.ApplyModernMode(data);
                return SaveSystem.Load(File.ReadAllBytes(path), data);
            } catch(Exception e) {
                Debug.LogWarning("City save unreadable (plot " + plot + "), it will start fresh: " + e.Message);
                return null;
            }
        }

        /// <summary>This plot's zone, founded from the field the first time it is asked for.</summary>
        public RegionZone Zone(RegionHeightField field, int plot, int cols, int plotSize, out bool founded) {
            RegionZone z = Sim.ZoneAt(plot);
            founded = false;
            if(z != null) return z;
            CityGame.ApplyModernMode(Data);
            CityMap map = new CityMap(field.Terrain, plot % cols, plot / cols, plotSize, Data);
            founded = true;
            // The plot + 1 keeps plot 0 from reusing the region seed unchanged. The multiply wraps
            // in ulong.
            return Sim.FoundZone(plot, map, Seed ^ ((ulong)(plot + 1) * 0x9E3779B97F4A7C15ul));
        }

        public void ClearPlot(int plot) {
            // A running background write finishes first, so it cannot rewrite this plot's save
            // after the delete.
            WaitForSave();
            Sim.RemoveZone(plot);
            CityGame.DeleteSave(Seed, plot);
            // The region file is rewritten so it no longer lists the plot.
            if(!NoSave) WriteRegionFile();
        }

        public void SaveAll() {
            if(NoSave) return;
            WaitForSave();
            SaveAllNow();
        }

        /// <summary>The one moment the region's files are due, in the background: the zone (holding its city's
        /// file across the handoff back into the region) and the region itself. A second hand-off while one
        /// is still writing waits for it, so a build and a claim made over the same years keep both writes
        /// and the newer ones.</summary>
        public void QueueSave() { if(!NoSave) _saveQueued = true; }

        public void StartQueuedSave() {
            if(!_saveQueued) return;
            _saveQueued = false;
            // Writes never overlap on the same .tmp files, and they finish in the order they were
            // started.
            WaitForSave();
            // The cities and the region are turned into bytes here, on the calling thread; only the
            // file writes run in the background.
            List<string> paths = new List<string>();
            List<byte[]> bytes = new List<byte[]>();
            foreach(RegionZone z in Sim.Zones) {
                try { byte[] b = SaveSystem.Save(z.City); paths.Add(CityGame.SavePath(Seed, z.Plot)); bytes.Add(b); }
                catch(Exception e) { Debug.LogWarning("City not saved (plot " + z.Plot + "): " + e.Message); }
            }
            try { byte[] rb = RegionSave.Save(Sim); paths.Add(RegionPath(Seed)); bytes.Add(rb); }
            catch(Exception e) { Debug.LogWarning("Region file not saved: " + e.Message); }
            _saving = Task.Run(delegate {
                for(int i = 0; i < paths.Count; i++) {
                    try { WriteFile(paths[i], bytes[i]); }
                    catch(Exception e) { Debug.LogWarning("File not saved (" + paths[i] + "): " + e.Message); }
                }
            });
        }

        /// <summary>Everything previously queued, written in the order queued.</summary>
        public void WaitForSave() {
            // A queued save that has not started is written here, on the calling thread.
            if(_saveQueued) { _saveQueued = false; SaveAllNow(); }
            Task t = _saving;
            if(t == null) return;
            // A failed background write is only logged.
            try { t.Wait(); } catch(Exception e) { Debug.LogWarning("Background save failed: " + e.Message); }
            _saving = null;
        }

        /// <summary>A hand-off or a write still in progress, for the busy mark.</summary>
        public bool Saving { get { return _saveQueued || (_saving != null && !_saving.IsCompleted); } }

        void SaveAllNow() {
            foreach(RegionZone z in Sim.Zones) {
                // One city failing to save does not stop the others or the region file.
                try { WriteFile(CityGame.SavePath(Seed, z.Plot), SaveSystem.Save(z.City)); }
                catch(Exception e) { Debug.LogWarning("City not saved (plot " + z.Plot + "): " + e.Message); }
            }
            WriteRegionFile();
        }

        void WriteRegionFile() {
            try { WriteFile(RegionPath(Seed), RegionSave.Save(Sim)); }
            catch(Exception e) { Debug.LogWarning("Region file not saved: " + e.Message); }
        }

        static void WriteFile(string path, byte[] bytes) {
            // The bytes go to .tmp first, so a failed write leaves the old file intact. Between
            // the delete and the move, only the .tmp holds the data.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if(File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
