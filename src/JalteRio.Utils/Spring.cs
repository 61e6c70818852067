using System;

namespace JalteRio.Utils
{
    // A damped spring pulling a value towards a destination.
    public static class Spring
    {
        [Serializable]
        public struct Parameters
        {
            // Oscillations per second.
            public float frequency;
            // 1 settles without overshoot, below 1 bounces, 0 never settles.
            public float damping;

            /// <summary>
            /// Exact float comparison, so values that differ only by rounding count as different.
            /// </summary>
            public static bool operator ==(Parameters a, Parameters b) => a.frequency == b.frequency && a.damping == b.damping;
            public static bool operator !=(Parameters a, Parameters b) => !(a == b);
            public readonly override bool Equals(object obj) => obj is Parameters other && this == other;
            public readonly override int GetHashCode() => HashCode.Combine(frequency, damping);
        }

        // One semi-implicit Euler step; keep steps short for stiff springs.
        public static void Apply(ref float current, ref float velocity, float destination, in Parameters parameters, float deltaTime)
        {
            // Cycles per second become radians per second, e.g. 1 Hz is about 6.28.
            float angularFrequency = 2f * MathF.PI * parameters.frequency;
            // Stiffness is the angular frequency squared and the damping term 2 x damping x
            // angular frequency; damping 1 is critical.
            float acceleration = angularFrequency * angularFrequency * (destination - current)
                                 - 2f * parameters.damping * angularFrequency * velocity;
            // Velocity is updated first and the new velocity moves the position, which keeps an
            // undamped spring from gaining energy.
            velocity += acceleration * deltaTime;
            current += velocity * deltaTime;
        }
    }
}
