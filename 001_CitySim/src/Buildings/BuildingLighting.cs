/*
 * Publishes the city-wide night level and sixteen window-group levels as global shader values that
 * all building materials read, reusing one static buffer per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Buildings
{
    /// City-global lighting state shared by all building shaders.
    public static class BuildingLighting
    {
        static readonly int NightId = Shader.PropertyToID("_CitySimNight");
        static readonly int GroupsId = Shader.PropertyToID("_CitySimWindowGroups");
        static readonly float[] _groups = new float[16];

        public static void Set(float night, IList<float> groups)
        {
            Shader.SetGlobalFloat(NightId, night);
            // Missing slots, or all slots when groups is null, default to fully lit; entries past
            // sixteen are ignored.
            for (int i = 0; i < 16; i++)
                _groups[i] = groups != null && i < groups.Count ? groups[i] : 1f;
            Shader.SetGlobalFloatArray(GroupsId, _groups);
        }

        /// Day/night preview levels for the 16 window groups.
        public static readonly float[] PreviewGroups =
        {
            1f, 0f, 0.7f, 1f, 0f, 0.6f, 0f, 1f, 0.8f, 0f, 1f, 0.5f, 0f, 0.9f, 0f, 1f,
        };
    }
}
