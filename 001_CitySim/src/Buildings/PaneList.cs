/*
 * Parses a JSON array of window openings into parallel per-pane arrays and uploads them, with a
 * set of weathering parameters, to a material's shader properties. Parse wraps the raw array so
 * JsonUtility can read it. It returns null on empty or malformed input and throws
 * CapacityException when more than Max openings are listed. RandomOf gives each pane a repeatable
 * value from its index and Tier, and Boarded compares that value against the parameters. ApplyTo
 * may first replace Parameters from a JSON string, then packs the panes into fixed Max-length
 * vector arrays for the material.
 */
using System;

using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>The opening library: the parsed window openings of a house, and the
    /// derelict parameters that go with them to the shader.</summary>
    public sealed class PaneList
    {
        /// <summary>
        /// Fixes the length of the vector arrays that ApplyTo sends. Parse rejects longer lists, so
        /// every pane index below Count fits.
        /// </summary>
        public const int Max = 192;
        public const float VegetationSaturation = 0.45f;
        public const float VegetationValue = 0.8f;

        /// <summary>
        /// Each cell becomes one bit of the mask that ApplyTo builds: 128 + 256 + 16384 + 32768 =
        /// 49536, passed as a float in the w component of _HouseSelect.
        /// </summary>
        public static readonly int[] VegetationCells = { 7, 8, 14, 15 };

        /// <summary>
        /// Centre, Width, Height, Group and Side are parallel arrays indexed by pane, each Count
        /// long.
        /// </summary>
        public readonly int Count;
        public readonly int Tier;
        public readonly Vector3[] Centre;
        public readonly float[] Width;
        public readonly float[] Height;
        public readonly int[] Group;
        public readonly int[] Side;

        public DerelictParameters Parameters = new DerelictParameters();

        /// <summary>
        /// Each item's centre needs at least three elements. Because the constructor runs inside
        /// Parse's try block, a short or missing centre ends up as a null result from Parse.
        /// </summary>
        private PaneList(Item[] items, int tier)
        {
            Count = items.Length;
            Tier = tier;
            Centre = new Vector3[Count];
            Width = new float[Count];
            Height = new float[Count];
            Group = new int[Count];
            Side = new int[Count];
            for (int i = 0; i < Count; i++)
            {
                Item item = items[i];
                Centre[i] = new Vector3(item.centre[0], item.centre[1], item.centre[2]);
                Width[i] = item.width;
                Height[i] = item.height;
                Group[i] = item.group;
                Side[i] = item.side;
            }
        }

        public static PaneList Parse(string json, int tier)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            // A CapacityException passes through; anything else (a malformed file, which
            // JsonUtility reports as ArgumentException) means "no openings" and returns null.
            try
            {
                // JsonUtility cannot read a top-level array, so the text is wrapped as the items
                // field of Wrap.
                Wrap w = JsonUtility.FromJson<Wrap>("{\"items\":" + json + "}");
                if (w == null || w.items == null || w.items.Length == 0)
                {
                    return null;
                }
                if (w.items.Length > Max)
                {
                    throw new CapacityException(
                        "panes.json lists " + w.items.Length + " openings; the shader holds " + Max + " (PaneList.Max)");
                }
                return new PaneList(w.items, tier);
            }
            catch (CapacityException)
            {
                // Rethrown so the overflow reaches the caller instead of falling into the
                // catch-all below.
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>A stable pseudo-random value in [0, 1) for pane i, shifted by seed.</summary>
        public float RandomOf(int i, float seed = 0f)
        {
            // The integer modulo runs before the float division. For example, i = 2 and Tier = 1
            // give 146 + 37 + 29 = 212, 212 % 101 = 10, and the result is 0.1.
            float r = (i * 73 + Tier * 37 + 29) % 101 / 100f;
            if (seed != 0f)
            {
                // A nonzero seed shifts the value, and Frac wraps it back below 1. For example, r
                // = 0.1 and seed = 1 give 0.718034.
                return Frac(r + seed * 0.618034f);
            }
            return r;
        }

        public bool Boarded(int i, float seed = 0f)
        {
            // Here z is height. A pane is boarded only if its centre is at or below
            // board_max_centre_height_m (3.0 by default) and its random value exceeds
            // board_selection_threshold (0.3 by default).
            return Centre[i].z <= Parameters.board_max_centre_height_m
                && RandomOf(i, seed) > Parameters.board_selection_threshold;
        }

        /// <summary>Whether src lies on pane i: within its width along the wall, on the
        /// wall plane, and within its height.</summary>
        public bool Inside(int i, Vector3 src)
        {
            Vector3 centre = Centre[i];
            // An odd Side means the wall runs along y, otherwise along x. Width is measured along
            // the wall, with 0.002 of slack added to half the width and half the height, and the
            // point must lie within 0.005 of the wall plane.
            bool alongY = Side[i] % 2 == 1;
            float srcAlong = alongY ? src.y : src.x;
            float srcAcross = alongY ? src.x : src.y;
            float centreAlong = alongY ? centre.y : centre.x;
            float centreAcross = alongY ? centre.x : centre.y;
            return Mathf.Abs(srcAlong - centreAlong) < Width[i] * 0.5f + 0.002f
                && Mathf.Abs(srcAcross - centreAcross) < 0.005f
                && Mathf.Abs(src.z - centre.z) < Height[i] * 0.5f + 0.002f;
        }

        private static float Frac(float v)
        {
            // Works for negative input too: -0.25 gives 0.75.
            return v - Mathf.Floor(v);
        }

        public void ApplyTo(Material m, string parametersJson = null)
        {
            if (!string.IsNullOrEmpty(parametersJson))
            {
                try
                {
                    DerelictParameters parsed = JsonUtility.FromJson<DerelictParameters>(parametersJson);
                    if (parsed != null)
                    {
                        // The parsed set stays on the instance, so later Boarded calls use it as
                        // well.
                        Parameters = parsed;
                    }
                }
                catch (Exception)
                {
                    // A malformed file keeps the current parameters.
                }
            }

            DerelictParameters p = Parameters;
            // Both arrays are always Max long. Slots from Count on stay zero, and _PaneCount tells
            // how many are filled.
            Vector4[] paneC = new Vector4[Max];
            Vector4[] paneD = new Vector4[Max];
            for (int i = 0; i < Count; i++)
            {
                paneC[i] = new Vector4(Centre[i].x, Centre[i].y, Centre[i].z, Side[i]);
                // Uses RandomOf without a seed.
                paneD[i] = new Vector4(Width[i], Height[i], RandomOf(i), Group[i]);
            }

            m.SetVectorArray("_PaneC", paneC);
            m.SetVectorArray("_PaneD", paneD);
            m.SetFloat("_PaneCount", Count);
            m.SetFloat("_DerelictStyle", 1f);
            m.SetVector("_HouseStreakScale", V3(p.streak_scale));
            m.SetVector("_HouseBroadScale", V3(p.broad_scale));
            // streak_thresholds must hold at least two values.
            m.SetVector("_HouseDirt", new Vector4(p.streak_thresholds[0], p.streak_thresholds[1], p.streak_strength, p.broad_strength));
            m.SetVector("_HouseDampBoard", new Vector4(p.damp_height_m, p.damp_strength, p.plank_height_m, p.board_max_centre_height_m));

            int vegetationMask = 0;
            foreach (int cell in VegetationCells)
            {
                vegetationMask |= 1 << cell;
            }
            m.SetVector("_HouseSelect", new Vector4(p.board_selection_threshold, VegetationSaturation, VegetationValue, vegetationMask));
            m.SetVector("_HouseSoot", V3(p.soot_linear_rgb));
            m.SetVector("_HouseDampColour", V3(p.damp_linear_rgb));
            m.SetVector("_HouseBoardDark", V3(p.board_dark));
            m.SetVector("_HouseBoardLight", V3(p.board_light));
        }

        /// <summary>
        /// Reads only the first three elements, so the fourth value in the colour arrays is dropped
        /// and w is sent as 0.
        /// </summary>
        private static Vector4 V3(float[] v)
        {
            return new Vector4(v[0], v[1], v[2], 0f);
        }

        [Serializable]
        private class Item
        {
            public float[] centre;
            public float width;
            public float height;
            public int group;
            public int side;
        }

        [Serializable]
        private class Wrap
        {
            public Item[] items;
        }

        /// <summary>
        /// The derelict parameter tree. JsonUtility needs a class with public fields; a
        /// member missing from the JSON keeps its declared value.
        /// </summary>
        [Serializable]
        public sealed class DerelictParameters
        {
            public float[] streak_scale = { 1.1f, 1.1f, 0.065f };
            public float[] streak_thresholds = { 0.34f, 0.67f };
            public float[] broad_scale = { 0.35f, 0.35f, 0.28f };
            public float streak_strength = 0.78f;
            public float broad_strength = 0.25f;
            public float damp_height_m = 1.15f;
            public float damp_strength = 0.4f;
            public float[] soot_linear_rgb = { 0.045f, 0.043f, 0.031f, 1f };
            public float[] damp_linear_rgb = { 0.04f, 0.052f, 0.026f, 1f };
            public float board_max_centre_height_m = 3.0f;
            public float board_selection_threshold = 0.3f;
            public float plank_height_m = 0.22f;
            public float[] board_dark = { 0.06f, 0.038f, 0.022f, 1f };
            public float[] board_light = { 0.23f, 0.15f, 0.073f, 1f };
            public float night_strength = 2.1f;
        }
    }
}
