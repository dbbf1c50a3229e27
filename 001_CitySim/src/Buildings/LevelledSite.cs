using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.Buildings
{
    /// <summary>
    /// Site descriptor for a levelled house terrain.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Coordinate frame:</b> local X and Z in metres, origin at plot centre,
    /// X positive = East, Z positive = North.
    /// </para>
    /// <para>
    /// Units: 1 tile = 16 world units = 16 m; conversion constant T = 16.
    /// </para>
    /// <para>
    /// <b>Ground</b>: the native terrain height field, lowest point normalised to 0 m.
    /// A <c>Func&lt;float, float, float&gt;</c> returning the world height at (x, z).
    /// </para>
    /// <para>
    /// <b>Bed</b>: the pavement bed elevation profile along the street axis Z = StreetAxisZ.
    /// A <c>Func&lt;float, float&gt;</c> returning the pavement bed top (not the wearing surface)
    /// at local X = u.
    /// </para>
    /// <para>
    /// <b>Pave(u)</b> = <c>Bed(u) + 0.32 m</c>: the wearing-surface top at u.
    /// </para>
    /// </remarks>
    public sealed class LevelledSite
    {
        public string    Name;
        public string    Description;

        /// <summary>World height field in metres, origin normalised to its lowest point.</summary>
        public Func<float, float, float>  Ground;

        /// <summary>Pavement bed elevation profile along Z = StreetAxisZ, metres.</summary>
        public Func<float, float>          Bed;

        /// <summary>Pavement wearing-surface top: Bed(u) + 0.32 m.</summary>
        public float Pave(float u) => Bed(u) + LevelledPlotMath.PaveM;

        /// <summary>Z coordinate of the street axis, metres.</summary>
        public float StreetAxisZ = 32f;
    }
}
