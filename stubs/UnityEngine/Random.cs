// Stand-in for Unity's Random: the engine's global random numbers.
namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Unity's generator is Xorshift128, but this one is System.Random, so a seed given to
        /// InitState yields a different sequence from Unity's.
        /// </summary>
        private static System.Random generador = new System.Random();

        // Starts the random numbers from a seed, so a run can be replayed.
        public static void InitState(int seed) { generador = new System.Random(seed); }

        // En [0, 1], ambos incluidos, como Unity.
        public static float value { get { return (float)(generador.Next(0, 16777217) / 16777216.0); } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive) return generador.Next(minInclusive, maxExclusive);
            if (maxExclusive < minInclusive) return generador.Next(maxExclusive + 1, minInclusive + 1);
            return minInclusive;
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    float sq = v.sqrMagnitude;
                    if (sq > 1E-06f) return v / (float)System.Math.Sqrt(sq);
                }
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
