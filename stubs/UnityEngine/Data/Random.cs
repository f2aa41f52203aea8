// Stand-in for UnityEngine's Random (engine stand-in: System.Random underneath).
namespace UnityEngine
{
    public static class Random
    {
        static System.Random _rng = new System.Random();

        // Both ends included, as in the engine.
        public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            minInclusive < maxExclusive ? _rng.Next(minInclusive, maxExclusive)
            : minInclusive > maxExclusive ? maxExclusive + 1 + _rng.Next(minInclusive - maxExclusive) : minInclusive;
        public static Vector2 insideUnitCircle
        {
            get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
    }
}
