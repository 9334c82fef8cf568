// Stand-in for Unity.Mathematics' quaternion and float4x4: real rotation and column-major matrix maths,
// with Unity's implicit conversions to and from UnityEngine.Quaternion / Matrix4x4.
using System;
#pragma warning disable CS8981 // lower-case type names are Unity.Mathematics' own

namespace Unity.Mathematics
{
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotation of <paramref name="angle"/> radians about the unit vector <paramref name="axis"/>.</summary>
        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = (float)Math.Sin(0.5 * angle), c = (float)Math.Cos(0.5 * angle);
            return new quaternion(new float4(axis * s, c));
        }

        /// <summary>Euler angles in radians; the order names the axes in the order they are applied.</summary>
        public static quaternion Euler(float3 xyz, math.RotationOrder order = math.RotationOrder.ZXY)
        {
            quaternion qx = AxisAngle(new float3(1, 0, 0), xyz.x);
            quaternion qy = AxisAngle(new float3(0, 1, 0), xyz.y);
            quaternion qz = AxisAngle(new float3(0, 0, 1), xyz.z);
            switch (order)
            {
                case math.RotationOrder.XYZ: return math.mul(qz, math.mul(qy, qx));
                case math.RotationOrder.XZY: return math.mul(qy, math.mul(qz, qx));
                case math.RotationOrder.YXZ: return math.mul(qz, math.mul(qx, qy));
                case math.RotationOrder.YZX: return math.mul(qx, math.mul(qz, qy));
                case math.RotationOrder.ZYX: return math.mul(qx, math.mul(qy, qz));
                default: return math.mul(qy, math.mul(qx, qz)); // ZXY
            }
        }
        public static quaternion Euler(float x, float y, float z, math.RotationOrder order = math.RotationOrder.ZXY) => Euler(new float3(x, y, z), order);

        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        public bool Equals(quaternion o) => value.Equals(o.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => "quaternion(" + value.x + "f, " + value.y + "f, " + value.z + "f, " + value.w + "f)";
    }

    /// <summary>A 4x4 matrix stored as four columns c0..c3 (column-major, as in Unity.Mathematics).</summary>
    [Serializable]
    public struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0, c1, c2, c3;
        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public static readonly float4x4 identity = new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));
        public static readonly float4x4 zero = default;

        /// <summary>Column by index.</summary>
        public float4 this[int index]
        {
            // Returns a copy of the column, so m[1].x = 2f does not compile against this stub.
            // Unity.Mathematics returns the column by ref, which lets such a line write into the
            // matrix, and its range check throws ArgumentException only when collections checks
            // are on.
            get { switch (index) { case 0: return c0; case 1: return c1; case 2: return c2; case 3: return c3; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: c0 = value; break; case 1: c1 = value; break; case 2: c2 = value; break; case 3: c3 = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        /// <summary>Translation * rotation * scale.</summary>
        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float4 q = rotation.value;
            float x = q.x, y = q.y, z = q.z, w = q.w;
            float3 r0 = new float3(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
            float3 r1 = new float3(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
            float3 r2 = new float3(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
            return new float4x4(new float4(r0 * scale.x, 0), new float4(r1 * scale.y, 0), new float4(r2 * scale.z, 0), new float4(translation, 1));
        }

        public static float4x4 operator *(float4x4 a, float4x4 b) => new float4x4(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2, a.c3 * b.c3);

        public static implicit operator float4x4(UnityEngine.Matrix4x4 m) => new float4x4(
            new float4(m.m00, m.m10, m.m20, m.m30), new float4(m.m01, m.m11, m.m21, m.m31),
            new float4(m.m02, m.m12, m.m22, m.m32), new float4(m.m03, m.m13, m.m23, m.m33));
        public static implicit operator UnityEngine.Matrix4x4(float4x4 m) => new UnityEngine.Matrix4x4
        {
            m00 = m.c0.x, m10 = m.c0.y, m20 = m.c0.z, m30 = m.c0.w,
            m01 = m.c1.x, m11 = m.c1.y, m21 = m.c1.z, m31 = m.c1.w,
            m02 = m.c2.x, m12 = m.c2.y, m22 = m.c2.z, m32 = m.c2.w,
            m03 = m.c3.x, m13 = m.c3.y, m23 = m.c3.z, m33 = m.c3.w,
        };
        public bool Equals(float4x4 o) => c0.Equals(o.c0) && c1.Equals(o.c1) && c2.Equals(o.c2) && c3.Equals(o.c3);
        public override bool Equals(object o) => o is float4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        /// <summary>
        /// Prints the four columns as float4 strings with invariant digits, so identity gives
        /// float4x4(float4(1f, 0f, 0f, 0f), ...). Unity.Mathematics instead prints the sixteen
        /// elements row by row with the current culture.
        /// </summary>
        public override string ToString() => "float4x4(" + c0 + ", " + c1 + ", " + c2 + ", " + c3 + ")";
    }
}
