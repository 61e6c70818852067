using System;

namespace JalteRio.Utils
{
    /// <summary>A damped spring pulling a value towards a destination.</summary>
    public static class Spring
    {
        [Serializable]
        public struct Parameters : IEquatable<Parameters>
        {
            /// <summary>Oscillations per second.</summary>
            public float frequency;
            /// <summary>1 settles without overshoot, below 1 bounces, 0 never settles.</summary>
            public float damping;

            public readonly bool Equals(Parameters other) => frequency == other.frequency && damping == other.damping;
            public readonly override bool Equals(object obj) => obj is Parameters other && Equals(other);
            public readonly override int GetHashCode() => HashCode.Combine(frequency, damping);
            public static bool operator ==(Parameters a, Parameters b) => a.Equals(b);
            public static bool operator !=(Parameters a, Parameters b) => !a.Equals(b);
        }

        /// <summary>One semi-implicit Euler step of deltaTime; keep steps short for stiff springs.</summary>
        public static void Apply(ref float current, ref float velocity, float destination, in Parameters parameters, float deltaTime)
        {
            float angularFrequency = 2f * MathF.PI * parameters.frequency;
            float acceleration = angularFrequency * angularFrequency * (destination - current)
                                 - 2f * parameters.damping * angularFrequency * velocity;
            velocity += acceleration * deltaTime;
            current += velocity * deltaTime;
        }
    }
}
