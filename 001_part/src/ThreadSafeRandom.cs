using System;

/// <summary>
/// UnityEngine.Random's calls for code that runs off the main thread. Each thread draws from its
/// own generator, seeded from a shared one, so threads never share generator state.
/// </summary>
public static class ThreadSafeRandom
{
    static readonly System.Random seeds = new System.Random();

    [ThreadStatic]
    static System.Random local;

    static System.Random Generator
    {
        get
        {
            if (local == null)
            {
                int seed;
                lock (seeds)
                {
                    seed = seeds.Next();
                }
                local = new System.Random(seed);
            }
            return local;
        }
    }

    /// <summary>
    /// A float from 0 to 1.
    /// </summary>
    public static float value
    {
        get
        {
            return (float)Generator.NextDouble();
        }
    }

    /// <summary>
    /// As Random.Range for ints: min is included and max is not, and max at or below min gives min.
    /// </summary>
    public static int Range(int min, int max)
    {
        if (max <= min)
        {
            return min;
        }
        return Generator.Next(min, max);
    }
}
