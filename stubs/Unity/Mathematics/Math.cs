// Stand-in for Unity.Mathematics' math and noise classes: the functions the game calls, with real maths,
// and noise.snoise as a real 2D/3D simplex noise (skewed simplex grid, hashed gradients, range about -1..1).
using System;
#pragma warning disable CS8981 // lower-case type names are Unity.Mathematics' own

namespace Unity.Mathematics
{
    public static partial class math
    {
        public const float PI = 3.14159265358979323846f;

        /// <summary>Axes in the order the rotations are applied (ZXY: z first, then x, then y).</summary>
        public enum RotationOrder : byte { XYZ, XZY, YXZ, YZX, ZXY, ZYX, Default = ZXY }

        // constructors
        public static float2 float2(float x, float y) => new float2(x, y);
        public static float2 float2(float v) => new float2(v);
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float3 float3(float v) => new float3(v);
        public static float3 float3(float3 v) => v;
        public static float3 float3(float2 xy, float z) => new float3(xy, z);
        public static float4 float4(float x, float y, float z, float w) => new float4(x, y, z, w);
        public static float4 float4(float v) => new float4(v);
        public static float4 float4(float3 xyz, float w) => new float4(xyz, w);
        public static int2 int2(int x, int y) => new int2(x, y);
        public static int2 int2(int v) => new int2(v);
        public static int2 int2(float2 v) => new int2((int)v.x, (int)v.y);
        public static int3 int3(int x, int y, int z) => new int3(x, y, z);
        public static int3 int3(int v) => new int3(v);

        // scalar and component-wise functions
        public static int abs(int x) => Math.Abs(x);
        public static float abs(float x) => Math.Abs(x);
        public static double abs(double x) => Math.Abs(x);
        public static int2 abs(int2 v) => new int2(Math.Abs(v.x), Math.Abs(v.y));
        public static float2 abs(float2 v) => new float2(Math.Abs(v.x), Math.Abs(v.y));
        public static float3 abs(float3 v) => new float3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public static int min(int a, int b) => a < b ? a : b;
        public static float min(float a, float b) => float.IsNaN(b) || a < b ? a : b;
        public static float2 min(float2 a, float2 b) => new float2(min(a.x, b.x), min(a.y, b.y));
        public static float3 min(float3 a, float3 b) => new float3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static int max(int a, int b) => a > b ? a : b;
        public static float max(float a, float b) => float.IsNaN(b) || a > b ? a : b;
        public static float2 max(float2 a, float2 b) => new float2(max(a.x, b.x), max(a.y, b.y));
        public static float3 max(float3 a, float3 b) => new float3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float floor(float x) => (float)Math.Floor(x);
        public static float2 floor(float2 v) => new float2(floor(v.x), floor(v.y));
        public static float3 floor(float3 v) => new float3(floor(v.x), floor(v.y), floor(v.z));
        /// <summary>Remainder of x / y with the sign of x (C fmod).</summary>
        public static float fmod(float x, float y) => x % y;
        public static float2 fmod(float2 x, float2 y) => new float2(x.x % y.x, x.y % y.y);
        public static float3 fmod(float3 x, float3 y) => new float3(x.x % y.x, x.y % y.y, x.z % y.z);
        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float sin(float x) => (float)Math.Sin(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float radians(float degrees) => degrees * (PI / 180f);
        public static float3 radians(float3 degrees) => degrees * (PI / 180f);
        public static float degrees(float radians) => radians * (180f / PI);

        // geometry
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float2 v) => dot(v, v);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float2 v) => sqrt(dot(v, v));
        public static float length(float3 v) => sqrt(dot(v, v));
        public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
        public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
        public static float distance(float2 a, float2 b) => length(b - a);
        public static float distance(float3 a, float3 b) => length(b - a);

        // products: a row vector times a column vector is their dot product
        public static float mul(float a, float b) => a * b;
        public static float mul(float2 a, float2 b) => dot(a, b);
        public static float mul(float3 a, float3 b) => dot(a, b);
        public static float mul(float4 a, float4 b) => dot(a, b);
        public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;
        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));
        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }
        /// <summary>Rotates the vector by the quaternion.</summary>
        public static float3 mul(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }
        public static float3 rotate(quaternion q, float3 v) => mul(q, v);

        public static quaternion inverse(quaternion q)
        {
            float4 v = q.value;
            return new quaternion(new float4(-v.x, -v.y, -v.z, v.w) / dot(v, v));
        }

        /// <summary>General 4x4 inverse (Gauss-Jordan with partial pivoting); a singular matrix gives NaNs.</summary>
        public static float4x4 inverse(float4x4 m)
        {
            var a = new double[4, 8];
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++) { a[r, c] = m[c][r]; a[r, c + 4] = r == c ? 1 : 0; }
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
                if (piv != col) for (int k = 0; k < 8; k++) { double t = a[col, k]; a[col, k] = a[piv, k]; a[piv, k] = t; }
                double d = a[col, col];
                if (d == 0) return new float4x4(new float4(float.NaN), new float4(float.NaN), new float4(float.NaN), new float4(float.NaN));
                for (int k = 0; k < 8; k++) a[col, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    if (f != 0) for (int k = 0; k < 8; k++) a[r, k] -= f * a[col, k];
                }
            }
            var res = new float4x4();
            for (int c = 0; c < 4; c++)
                res[c] = new float4((float)a[0, c + 4], (float)a[1, c + 4], (float)a[2, c + 4], (float)a[3, c + 4]);
            return res;
        }
    }

    public static partial class noise
    {
        /// <summary>
        /// Gradients are chosen through this shuffled table rather than through the polynomial
        /// permutation that Unity's noise.snoise uses, so for the same input point the values here
        /// differ from Unity's.
        /// </summary>
        static readonly byte[] perm = BuildPermutation();

        // A fixed shuffle of 0..255 (deterministic, so the noise field is the same on every run), doubled.
        static byte[] BuildPermutation()
        {
            var p = new byte[512];
            for (int i = 0; i < 256; i++) p[i] = (byte)i;
            uint s = 0x9E3779B9u;
            for (int i = 255; i > 0; i--)
            {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                int j = (int)(s % (uint)(i + 1));
                byte t = p[i]; p[i] = p[j]; p[j] = t;
            }
            for (int i = 0; i < 256; i++) p[i + 256] = p[i];
            return p;
        }

        static readonly float[,] grad3 =
        {
            { 1, 1, 0 }, { -1, 1, 0 }, { 1, -1, 0 }, { -1, -1, 0 }, { 1, 0, 1 }, { -1, 0, 1 },
            { 1, 0, -1 }, { -1, 0, -1 }, { 0, 1, 1 }, { 0, -1, 1 }, { 0, 1, -1 }, { 0, -1, -1 },
        };

        static int FastFloor(float x) { int i = (int)x; return x < i ? i - 1 : i; }

        /// <summary>2D simplex noise, about -1..1.</summary>
        public static float snoise(float2 v)
        {
            const float F2 = 0.36602540378f, G2 = 0.2113248654f; // (sqrt(3)-1)/2, (3-sqrt(3))/6
            float s = (v.x + v.y) * F2;
            int i = FastFloor(v.x + s), j = FastFloor(v.y + s);
            float t = (i + j) * G2;
            float x0 = v.x - (i - t), y0 = v.y - (j - t);
            int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
            float x1 = x0 - i1 + G2, y1 = y0 - j1 + G2;
            float x2 = x0 - 1f + 2f * G2, y2 = y0 - 1f + 2f * G2;
            int ii = i & 255, jj = j & 255;
            float n = Corner2(x0, y0, perm[ii + perm[jj]])
                    + Corner2(x1, y1, perm[ii + i1 + perm[jj + j1]])
                    + Corner2(x2, y2, perm[ii + 1 + perm[jj + 1]]);
            return 70f * n;
        }

        static float Corner2(float x, float y, int h)
        {
            float t = 0.5f - x * x - y * y;
            if (t < 0) return 0f;
            h %= 12;
            t *= t;
            return t * t * (grad3[h, 0] * x + grad3[h, 1] * y);
        }

        /// <summary>3D simplex noise, about -1..1.</summary>
        public static float snoise(float3 v)
        {
            const float F3 = 1f / 3f, G3 = 1f / 6f;
            float s = (v.x + v.y + v.z) * F3;
            int i = FastFloor(v.x + s), j = FastFloor(v.y + s), k = FastFloor(v.z + s);
            float t = (i + j + k) * G3;
            float x0 = v.x - (i - t), y0 = v.y - (j - t), z0 = v.z - (k - t);
            int i1, j1, k1, i2, j2, k2;
            if (x0 >= y0)
            {
                if (y0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
                else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
                else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
            }
            else
            {
                if (y0 < z0) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
                else if (x0 < z0) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
                else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
            }
            int ii = i & 255, jj = j & 255, kk = k & 255;
            float n = Corner3(x0, y0, z0, perm[ii + perm[jj + perm[kk]]])
                    + Corner3(x0 - i1 + G3, y0 - j1 + G3, z0 - k1 + G3, perm[ii + i1 + perm[jj + j1 + perm[kk + k1]]])
                    + Corner3(x0 - i2 + 2f * G3, y0 - j2 + 2f * G3, z0 - k2 + 2f * G3, perm[ii + i2 + perm[jj + j2 + perm[kk + k2]]])
                    + Corner3(x0 - 1f + 3f * G3, y0 - 1f + 3f * G3, z0 - 1f + 3f * G3, perm[ii + 1 + perm[jj + 1 + perm[kk + 1]]]);
            return 32f * n;
        }

        static float Corner3(float x, float y, float z, int h)
        {
            float t = 0.6f - x * x - y * y - z * z;
            if (t < 0) return 0f;
            h %= 12;
            t *= t;
            return t * t * (grad3[h, 0] * x + grad3[h, 1] * y + grad3[h, 2] * z);
        }
    }

    /// <summary>
    /// Xorshift32 pseudo-random generator (a value type: copies continue independently). The seed must
    /// not be 0: the constructor and InitState throw then, as Unity's do.
    /// </summary>
    [Serializable]
    public struct Random
    {
        public uint state;

        public Random(uint seed) { state = 0; InitState(seed); }

        public void InitState(uint seed = 0x6E624EB7u)
        {
            // This check, like the one in NextState, runs in every build here; in Unity it runs
            // only when its math checks are enabled.
            if (seed == 0) throw new ArgumentException("Seed must be non-zero");
            state = seed;
            NextState();
        }

        uint NextState()
        {
            if (state == 0) throw new ArgumentException("Invalid state 0. Random object has not been properly initialized");
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        public int NextInt() => (int)NextState() ^ int.MinValue;
        /// <summary>Uniform in [0, max).</summary>
        public int NextInt(int max) => (int)((NextState() * (ulong)max) >> 32);
        /// <summary>Uniform in [min, max).</summary>
        public int NextInt(int min, int max) => (int)((NextState() * (ulong)(uint)(max - min)) >> 32) + min;
        public uint NextUInt() => NextState() - 1u;
        public uint NextUInt(uint max) => (uint)((NextState() * (ulong)max) >> 32);
        /// <summary>
        /// A min above max is not checked here, and max - min wraps round to a large range; Unity's
        /// Random throws in that case when its math checks are enabled.
        /// </summary>
        public uint NextUInt(uint min, uint max) => (uint)((NextState() * (ulong)(max - min)) >> 32) + min;
        /// <summary>Uniform in [0, 1).</summary>
        public float NextFloat() => BitConverter.Int32BitsToSingle(0x3f800000 | (int)(NextState() >> 9)) - 1f;
        public float NextFloat(float max) => NextFloat() * max;
        public float NextFloat(float min, float max) => NextFloat() * (max - min) + min;
        /// <summary>Uniform in [0, 1).</summary>
        public double NextDouble()
        {
            ulong bits = ((ulong)NextState() << 20) ^ NextState();
            return BitConverter.Int64BitsToDouble(0x3ff0000000000000L | (long)(bits & 0xFFFFFFFFFFFFFUL)) - 1.0;
        }
        public double NextDouble(double max) => NextDouble() * max;
        public double NextDouble(double min, double max) => NextDouble() * (max - min) + min;
    }
}
