// Stand-in for the Unity engine's API (Unity.Profiling): no engine profiler runs here, so every recorder is invalid
// (Valid false) and reads 0, as a recorder for an unknown counter does in the engine.
using System;

namespace Unity.Profiling
{
    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1 << 0,
        KeepAliveDuringDomainReload = 1 << 1,
        CollectOnlyOnCurrentThread = 1 << 2,
        WrapAroundWhenCapacityReached = 1 << 3,
        SumAllSamplesInFrame = 1 << 4,
        GpuRecorder = 1 << 6,
        Default = SumAllSamplesInFrame | StartImmediately
    }

    public readonly struct ProfilerCategory
    {
        readonly string m_Name;

        public ProfilerCategory(string categoryName) { m_Name = categoryName; }

        public static ProfilerCategory Render { get { return new ProfilerCategory("Render"); } }
        public static ProfilerCategory Memory { get { return new ProfilerCategory("Memory"); } }
        public static ProfilerCategory Internal { get { return new ProfilerCategory("Internal"); } }

        public override string ToString() { return m_Name; }
    }

    public struct ProfilerRecorderSample
    {
        public long Value { get { return 0L; } }
    }

    public struct ProfilerRecorder : IDisposable
    {
        /// <summary>
        /// All arguments are ignored and nothing records, whereas Unity's StartNew begins recording
        /// the named counter when the options include StartImmediately.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder();
        }

        public bool Valid { get { return false; } }
        public long LastValue { get { return 0L; } }
        public int Count { get { return 0; } }

        public ProfilerRecorderSample GetSample(int index)
        {
            throw new ArgumentOutOfRangeException(nameof(index), "The recorder holds no samples.");
        }

        public void Dispose() { }
    }
}
