// Stand-in for UnityEngine.Random.Range: uniform numbers from the same seeded generator as Random.value.
namespace UnityEngine
{
    public static partial class Random
    {
        /// <summary>A float in [min, max].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        /// <summary>An int in [min, max), or min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
    }
}
