/*
 * Reads an atlas layout JSON, keeps the uv rectangles of entries whose surface appears in
 * Surfaces, and uploads them with their count to a material. Parse returns null when no entry
 * matches, and throws when more than MaxRects match. ApplyTo always sends the full fixed-length
 * array, with unused slots left zero.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>The planting cells baked into the derelict atlas: the uv rects of the
    /// atlas-layout.json entries whose surface is one of the vegetation surfaces.</summary>
    public sealed class PlantRects
    {
        public const int MaxRects = 16;

        public static readonly int[] Surfaces = { 3, 8 };

        public readonly int Count;

        /// <summary>
        /// Always MaxRects long, whatever Count is, so the array passed to the material keeps one
        /// size.
        /// </summary>
        public readonly Vector4[] Rects = new Vector4[MaxRects];

        private PlantRects(List<Vector4> list)
        {
            Count = list.Count;
            for (int i = 0; i < Count; i++)
            {
                Rects[i] = list[i];
            }
        }

        public static PlantRects Parse(string json)
        {
            // There is no try block here, so an exception from JsonUtility on malformed text
            // reaches the caller.
            File file = JsonUtility.FromJson<File>(json);
            if (file == null || file.entries == null)
            {
                return null;
            }

            List<Vector4> rects = new List<Vector4>();
            foreach (Entry entry in file.entries)
            {
                // An entry counts only if its surface is 3 or 8 and its uv_rect holds exactly four
                // values. Any other entry is skipped silently.
                if (Array.IndexOf(Surfaces, entry.surface) >= 0 && entry.uv_rect != null && entry.uv_rect.Length == 4)
                {
                    rects.Add(new Vector4(entry.uv_rect[0], entry.uv_rect[1], entry.uv_rect[2], entry.uv_rect[3]));
                }
            }
            if (rects.Count == 0)
            {
                return null;
            }
            if (rects.Count > MaxRects)
            {
                // This is a plain Exception, not the CapacityException that PaneList throws.
                throw new Exception(
                    "atlas-layout.json has " + rects.Count + " planting cells; the shader holds " + MaxRects);
            }
            return new PlantRects(rects);
        }

        public void ApplyTo(Material m)
        {
            m.SetFloat("_PlantCount", Count);
            m.SetVectorArray("_PlantRects", Rects);
        }

        [Serializable]
        private sealed class Entry
        {
            public int surface;
            public float[] uv_rect;
        }

        [Serializable]
        private sealed class File
        {
            public Entry[] entries;
        }
    }
}
