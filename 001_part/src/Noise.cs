using System;
using UnityEngine;

/// <summary>
/// Seeded noise over a permutation table of 0..255. The save keeps the table ("SNH") and hands it
/// to every client, so the same table gives the same terrain everywhere. Every sample returns its
/// value and its derivative (see NoiseSample); values lie roughly in -1..1.
/// Reads are thread-safe: terrain is generated on worker threads while the main thread may set a
/// new table, and a table is never changed after it is in use, only replaced whole.
/// </summary>
public static class Noise
{
    const int hashMask = 255;

    /// <summary>
    /// The permutation written out twice (512 entries), so a lookup of hash[a] + b with a and b in
    /// 0..256 never needs wrapping.
    /// </summary>
    static volatile int[] table = BuildTable(Permutation(new System.Random(0)));

    static readonly float sqrt2Half = (float)Math.Sqrt(0.5);
    static readonly v2[] gradients2D = {
        new v2(1f, 0f), new v2(-1f, 0f), new v2(0f, 1f), new v2(0f, -1f),
        new v2(sqrt2Half, sqrt2Half), new v2(-sqrt2Half, sqrt2Half), new v2(sqrt2Half, -sqrt2Half), new v2(-sqrt2Half, -sqrt2Half)
    };
    const int gradientsMask2D = 7;

    static readonly float squaresToTriangles = (float)((Math.Sqrt(3.0) - 1.0) / 2.0);
    static readonly float trianglesToSquares = (float)((3.0 - Math.Sqrt(3.0)) / 6.0);

    // Largest sums the kernels can reach, so dividing by them maps each noise to about -1..1.
    const float simplexScale1D = 64f / 27f;
    const float simplexScale2D = 2916f * 1.41421356f / 125f;
    const float simplexValueScale2D = 8f;

    /// <summary>
    /// Uses the given table from now on. It is copied, so the caller may keep changing its array.
    /// Entries are taken modulo 256; a null or empty table is refused and the current one kept.
    /// </summary>
    public static void SetHash(int[] hash)
    {
        if (hash == null || hash.Length == 0)
        {
            Debug.LogError("[NOISE] Refusing an empty noise hash, keeping the current one");
            return;
        }
        table = BuildTable(hash);
    }

    /// <summary>
    /// Makes a new random permutation of 0..255 (seeded from the engine's random numbers, so a run
    /// that seeds them makes the same world), starts using it, and returns it for saving.
    /// </summary>
    public static int[] RegenerateHash()
    {
        int[] hash = Permutation(new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
        SetHash(hash);
        return hash;
    }

    static int[] Permutation(System.Random random)
    {
        int[] hash = new int[hashMask + 1];
        for (int i = 0; i < hash.Length; i++)
        {
            hash[i] = i;
        }
        for (int i = hash.Length - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            int swap = hash[i];
            hash[i] = hash[j];
            hash[j] = swap;
        }
        return hash;
    }

    static int[] BuildTable(int[] hash)
    {
        int[] built = new int[(hashMask + 1) * 2];
        for (int i = 0; i <= hashMask; i++)
        {
            int entry = hash[i % hash.Length] & hashMask;
            built[i] = entry;
            built[i + hashMask + 1] = entry;
        }
        return built;
    }

    static int Floor(float f)
    {
        return (int)Math.Floor(f);
    }

    /// <summary>
    /// Value noise on the x/y plane: random heights at the integer corners, blended with a
    /// smooth curve whose slope is zero at the corners, so the surface and its derivative are
    /// continuous.
    /// </summary>
    public static NoiseSample Value2D(Vector3 point, float frequency = 1f)
    {
        int[] hash = table;
        float px = point.x * frequency;
        float py = point.y * frequency;
        int ix0 = Floor(px);
        int iy0 = Floor(py);
        float tx = px - ix0;
        float ty = py - iy0;
        ix0 &= hashMask;
        iy0 &= hashMask;
        int ix1 = ix0 + 1;
        int iy1 = iy0 + 1;

        int h0 = hash[ix0];
        int h1 = hash[ix1];
        float a = hash[h0 + iy0];
        float b = hash[h1 + iy0] - a;
        float c = hash[h0 + iy1] - a;
        float d = hash[h1 + iy1] - hash[h0 + iy1] - hash[h1 + iy0] + a;

        float sx = Smooth(tx);
        float sy = Smooth(ty);
        float dsx = SmoothDerivative(tx);
        float dsy = SmoothDerivative(ty);

        NoiseSample sample;
        sample.value = (a + b * sx + (c + d * sx) * sy) * (2f / hashMask) - 1f;
        float scale = (2f / hashMask) * frequency;
        sample.derivative = new v3((b + d * sy) * dsx * scale, (c + d * sx) * dsy * scale, 0f);
        return sample;
    }

    /// <summary>
    /// Simplex gradient noise along x only; it is zero at whole numbers of x * frequency.
    /// </summary>
    public static NoiseSample Simplex1D(Vector3 point, float frequency = 1f)
    {
        int[] hash = table;
        float px = point.x * frequency;
        int ix = Floor(px);
        NoiseSample sample = Simplex1DPart(hash, px, ix);
        sample = sample + Simplex1DPart(hash, px, ix + 1);
        sample.value *= simplexScale1D;
        sample.derivative = sample.derivative * (simplexScale1D * frequency);
        return sample;
    }

    static NoiseSample Simplex1DPart(int[] hash, float px, int ix)
    {
        float x = px - ix;
        float f = 1f - x * x;
        float f2 = f * f;
        float f3 = f * f2;
        float g = (hash[ix & hashMask] & 1) == 0 ? 1f : -1f;
        float v = g * x;
        NoiseSample sample;
        sample.value = v * f3;
        sample.derivative = new v3(g * f3 - 6f * v * x * f2, 0f, 0f);
        return sample;
    }

    /// <summary>
    /// Simplex gradient noise on the x/y plane.
    /// </summary>
    public static NoiseSample Simplex2D(Vector3 point, float frequency = 1f)
    {
        return Simplex2DSum(point, frequency, false, simplexScale2D);
    }

    /// <summary>
    /// Simplex value noise on the x/y plane: random heights at the triangle corners, each fading
    /// out within half a unit.
    /// </summary>
    public static NoiseSample SimplexValue2D(Vector3 point, float frequency = 1f)
    {
        return Simplex2DSum(point, frequency, true, simplexValueScale2D);
    }

    static NoiseSample Simplex2DSum(Vector3 point, float frequency, bool valueNoise, float scale)
    {
        int[] hash = table;
        float px = point.x * frequency;
        float py = point.y * frequency;
        float skew = (px + py) * squaresToTriangles;
        float sx = px + skew;
        float sy = py + skew;
        int ix = Floor(sx);
        int iy = Floor(sy);

        NoiseSample sample = Simplex2DPart(hash, px, py, ix, iy, valueNoise);
        sample = sample + Simplex2DPart(hash, px, py, ix + 1, iy + 1, valueNoise);
        if (sx - ix >= sy - iy)
        {
            sample = sample + Simplex2DPart(hash, px, py, ix + 1, iy, valueNoise);
        }
        else
        {
            sample = sample + Simplex2DPart(hash, px, py, ix, iy + 1, valueNoise);
        }
        sample.value *= scale;
        sample.derivative = sample.derivative * (scale * frequency);
        return sample;
    }

    static NoiseSample Simplex2DPart(int[] hash, float px, float py, int ix, int iy, bool valueNoise)
    {
        float unskew = (ix + iy) * trianglesToSquares;
        float x = px - ix + unskew;
        float y = py - iy + unskew;
        float f = 0.5f - x * x - y * y;
        NoiseSample sample = new NoiseSample();
        if (f > 0f)
        {
            float f2 = f * f;
            float f3 = f * f2;
            int h = hash[hash[ix & hashMask] + (iy & hashMask)];
            if (valueNoise)
            {
                float v = h * (2f / hashMask) - 1f;
                sample.value = v * f3;
                sample.derivative = new v3(-6f * v * x * f2, -6f * v * y * f2, 0f);
            }
            else
            {
                v2 g = gradients2D[h & gradientsMask2D];
                float v = g.x * x + g.y * y;
                sample.value = v * f3;
                sample.derivative = new v3(g.x * f3 - 6f * v * x * f2, g.y * f3 - 6f * v * y * f2, 0f);
            }
        }
        return sample;
    }

    static float Smooth(float t)
    {
        return t * t * t * (t * (t * 6f - 15f) + 10f);
    }

    static float SmoothDerivative(float t)
    {
        return 30f * t * t * (t * (t - 2f) + 1f);
    }
}
