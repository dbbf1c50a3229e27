using System;

namespace CitySim.Buildings {
    /// <summary>
    /// Pointer state for one manual abandonment drive. While active, further presses redirect the same
    /// eased transition instead of restarting it or waiting for it to finish.
    /// </summary>
    public sealed class AbandonToggle {
        public float Target { get; private set; }

        public bool Active { get; private set; }

        public void Press(float current) {
            // A press mid-drive reverses the target. When idle, it heads for the far end: 0.3 goes
            // to 1.
            Target = Active ? 1f - Target : (current < 0.5f ? 1f : 0f);
            Active = true;
        }

        public float Step(float current, float dt, float seconds) {
            if (!Active) return current;

            // The seconds value is the full 0 to 1 time, floored so it never divides by zero.
            float rate = dt / Math.Max(seconds, 0.0001f);
            float next = current < Target
                ? Math.Min(current + rate, Target)
                : Math.Max(current - rate, Target);
            // Exact equality holds, because Min and Max clamp to Target.
            if (next == Target) Active = false;
            return next;
        }
    }
}
