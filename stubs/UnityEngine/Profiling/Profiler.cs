// Stand-in for the Unity engine's API (UnityEngine.Profiling.Profiler): no engine profiler runs here, so object sizes are 0
// and the allocated memory is the managed heap's.
using System;

namespace UnityEngine.Profiling
{
    public sealed class Profiler
    {
        Profiler() { }

        public static long GetRuntimeMemorySizeLong(Object o) { return 0L; }

        public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
    }
}
