using System;

namespace CitySim.Buildings
{
    /// Thrown when building geometry, buffers or texture arrays exceed a compiled
    /// capacity.
    public sealed class CapacityException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public CapacityException(string message) : base(message) { }
    }
}
