using System.Collections.Generic;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Carries the city's own land into the island: each corner of the plot stands as far above or
    /// below the island's drawn ground as the city has raised or lowered it from the region's level
    /// there, in the height field everything stands on and in the island's terrain chunk meshes.
    /// Graded tiles stay with CityGrading, which calls this on the engine's own heights.
    /// </summary>
    public static class CityTerrainSync
    {
        // The field's heights under each plot as the island was built, before any city wrote into
        // them, and what this sync last wrote there (keyed by plot index).
        static RegionHeightField _field;
        static readonly Dictionary<int, float[]> _natural = new Dictionary<int, float[]>();
        static readonly Dictionary<int, float[]> _written = new Dictionary<int, float[]>();

        public static void Sync(CityGame g, GameObject islandRoot, CityRenderer r)
        {
            var field = g.Field;
            CityMap m = g.Sim.Map;
            if (field != _field) { _field = field; _natural.Clear(); _written.Clear(); }
            int n = m.Size + 1, ox = (int)g.X0, oz = (int)g.Z1;
            if (!_natural.TryGetValue(g.PlotIndex, out var natural))
            {
                natural = new float[n * n];
                for (int cy = 0; cy < n; cy++)
                    for (int cx = 0; cx < n; cx++)
                        natural[cy * n + cx] = InField(field, ox + cx, oz - cy) ? field.Y[(oz - cy) * field.NX + ox + cx] : 0f;
                _natural[g.PlotIndex] = natural;
                _written[g.PlotIndex] = (float[])natural.Clone();
            }
            float[] written = _written[g.PlotIndex];
            int[] region = field.Terrain.PlotCorners(g.Col, g.Row, m.Size);
            int x0 = int.MaxValue, z0 = int.MaxValue, x1 = -1, z1 = -1;
            for (int cy = 0; cy < n; cy++)
                for (int cx = 0; cx < n; cx++)
                {
                    int k = cy * n + cx, gx = ox + cx, gz = oz - cy;
                    if (!InField(field, gx, gz)) continue;
                    // A level is half a world unit, as the field's own heights count them.
                    float want = natural[k] + (m.Corner(cx, cy) - region[k]) * RegionHeightField.LevelHeight;
                    // Only what the city changed is written, so a blend CityGrading laid over the
                    // field between syncs is left to it.
                    if (want == written[k]) continue;
                    written[k] = want;
                    field.Y[gz * field.NX + gx] = want;
                    x0 = Mathf.Min(x0, gx); x1 = Mathf.Max(x1, gx);
                    z0 = Mathf.Min(z0, gz); z1 = Mathf.Max(z1, gz);
                }
            // The refresh bounds are exclusive.
            if (x1 >= 0) IslandBuilder.RefreshTerrain(islandRoot, field, x0, z0, x1 + 1, z1 + 1, true);
            if (r == null) return;
            if (r.Houses != null) r.Houses.TerrainChanged();
            if (r.Apartments != null) r.Apartments.TerrainChanged();
            if (g.Workshops != null) g.Workshops.TerrainChanged();
            if (g.Shops != null) g.Shops.TerrainChanged();
            if (r.Civic != null) r.Civic.TerrainChanged();
            if (r.Streets != null) r.Streets.TerrainChanged();
            r.ForceAll();
        }

        static bool InField(RegionHeightField f, int gx, int gz) { return gx >= 0 && gz >= 0 && gx < f.NX && gz < f.NZ; }
    }
}
