// Stand-in for UnityEngine.Random (Unity engine): shared pseudo-random source (float Range inclusive, int Range max-exclusive).
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new();
        public static void InitState(int seed) => s_Rng = new System.Random(seed);
        public static float value => (float)s_Rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? s_Rng.Next(minInclusive, maxExclusive) : minInclusive;
    }
}
