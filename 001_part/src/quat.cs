using System;
using ProtoBuf;
using UnityEngine;

/// <summary>
/// The game's own rotation, laid out and multiplied as UnityEngine.Quaternion (x, y, z, w; a * b
/// applies b first, then a) so the two convert into each other implicitly. It does no engine calls,
/// so world simulation on worker threads can use it, and protobuf-net can save it.
/// </summary>
[Serializable]
[ProtoContract]
public struct quat : IEquatable<quat>
{
    [ProtoMember(1)] public float x;
    [ProtoMember(2)] public float y;
    [ProtoMember(3)] public float z;
    [ProtoMember(4)] public float w;

    public quat(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public quat(Quaternion rotation)
    {
        this.x = rotation.x;
        this.y = rotation.y;
        this.z = rotation.z;
        this.w = rotation.w;
    }

    public static quat identity { get { return new quat(0f, 0f, 0f, 1f); } }

    public Quaternion quaternion
    {
        get
        {
            return new Quaternion(x, y, z, w);
        }
        set
        {
            x = value.x;
            y = value.y;
            z = value.z;
            w = value.w;
        }
    }

    /// <summary>
    /// Unlike Quaternion.AngleAxis the angle is in radians: callers pass Atan2 results, random
    /// turns of up to 2 PI, and build rotations converted with Deg2Rad. The axis need not be
    /// normalized; a zero axis gives identity.
    /// </summary>
    public static quat AngleAxis(float radians, v3 axis)
    {
        float length = axis.magnitude;
        if (length < 1e-6f)
        {
            return identity;
        }
        double half = radians * 0.5;
        float s = (float)Math.Sin(half) / length;
        return new quat(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
    }

    public static quat operator *(quat a, quat b)
    {
        return new quat(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    // quat and Quaternion convert into each other implicitly, so a product of one of each would
    // match both types' operators; these exact matches settle it.
    public static quat operator *(Quaternion a, quat b) { return new quat(a) * b; }
    public static quat operator *(quat a, Quaternion b) { return a * new quat(b); }

    /// <summary>
    /// Rotates the vector, as Quaternion * Vector3 does.
    /// </summary>
    public static v3 operator *(quat q, v3 v)
    {
        float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
        float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
        float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
        float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
        return new v3(
            (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
            (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
            (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
    }

    public static implicit operator Quaternion(quat q) { return new Quaternion(q.x, q.y, q.z, q.w); }
    public static implicit operator quat(Quaternion q) { return new quat(q.x, q.y, q.z, q.w); }

    public bool Equals(quat other)
    {
        return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
    }

    public override bool Equals(object obj)
    {
        return obj is quat && Equals((quat)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = x.GetHashCode();
            hash = hash * 397 ^ y.GetHashCode();
            hash = hash * 397 ^ z.GetHashCode();
            hash = hash * 397 ^ w.GetHashCode();
            return hash;
        }
    }

    public override string ToString()
    {
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        return "(" + x.ToString("F5", inv) + ", " + y.ToString("F5", inv) + ", " + z.ToString("F5", inv) + ", " + w.ToString("F5", inv) + ")";
    }
}
