// Stand-in for UnityEngine's Random: a seeded System.Random behind Unity's static API
// (float Range inclusive of both ends, int Range excluding max). InitState(seed) makes runs repeatable.
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Every draw and reseed takes this lock, so this stub can be called from any thread;
        /// Unity's Random throws a UnityException when called off the main thread.
        /// </summary>
        static readonly object gate = new object();
        static int currentSeed = Environment.TickCount;
        static System.Random rng = new System.Random(currentSeed);

        public static void InitState(int seed)
        {
            lock (gate) { currentSeed = seed; rng = new System.Random(seed); }
        }

        [Obsolete("Deprecated. Use InitState() function or Random.state property instead.")]
        public static int seed { get => currentSeed; set => InitState(value); }

        // Uniform in [0, 1], both ends included (24-bit steps).
        public static float value
        {
            get { lock (gate) return rng.Next(0, (1 << 24) + 1) / (float)(1 << 24); }
        }

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            lock (gate)
            {
                if (minInclusive < maxExclusive) return rng.Next(minInclusive, maxExclusive);
                if (minInclusive > maxExclusive) return rng.Next(maxExclusive + 1, minInclusive + 1);
                return minInclusive;
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = insideUnitSphere;
                    float sq = p.sqrMagnitude;
                    if (sq > 1e-4f) return p / (float)Math.Sqrt(sq);
                }
            }
        }

        // Uniform rotation (Shoemake).
        public static Quaternion rotationUniform
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float a = (float)Math.Sqrt(1f - u1), b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
            }
        }
        public static Quaternion rotation => rotationUniform;

    }
}
