using System;
using ProtoBuf;
using UnityEngine;

/// <summary>
/// The game's own 3D vector. It holds the same x, y and z as UnityEngine.Vector3 and converts to
/// and from it implicitly, but it does no engine calls, so world simulation on worker threads can
/// use it, and protobuf-net can save it.
/// </summary>
[Serializable]
[ProtoContract]
public struct v3 : IEquatable<v3>
{
    [ProtoMember(1)] public float x;
    [ProtoMember(2)] public float y;
    [ProtoMember(3)] public float z;

    public v3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public v3(Vector3 vector)
    {
        this.x = vector.x;
        this.y = vector.y;
        this.z = vector.z;
    }

    public static v3 up { get { return new v3(0f, 1f, 0f); } }
    public static v3 forward { get { return new v3(0f, 0f, 1f); } }
    public static v3 right { get { return new v3(1f, 0f, 0f); } }

    public Vector3 vector3
    {
        get
        {
            return new Vector3(x, y, z);
        }
        set
        {
            x = value.x;
            y = value.y;
            z = value.z;
        }
    }

    public float sqrMagnitude { get { return x * x + y * y + z * z; } }
    public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
    /// <summary>
    /// Length on the ground plane only: y is ignored, e.g. (3, 10, 4) gives 5.
    /// </summary>
    public float flatSqrMagnitude { get { return x * x + z * z; } }
    public float flatMagnitude { get { return (float)Math.Sqrt(x * x + z * z); } }

    /// <summary>
    /// As Vector3.normalized: a vector too short to have a direction gives zero.
    /// </summary>
    public v3 normalized
    {
        get
        {
            float mag = magnitude;
            if (mag > 1e-5f)
            {
                return new v3(x / mag, y / mag, z / mag);
            }
            return new v3(0f, 0f, 0f);
        }
    }

    public static float dot(v3 a, v3 b)
    {
        return a.x * b.x + a.y * b.y + a.z * b.z;
    }

    /// <summary>
    /// Same handedness as Vector3.Cross: cross(right, up) is forward.
    /// </summary>
    public static v3 cross(v3 a, v3 b)
    {
        return new v3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    /// <summary>
    /// Squared distance on the ground plane, ignoring height.
    /// </summary>
    public static float FlatSqrDistance(v3 a, v3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Moves at most maxDistanceDelta towards target and never overshoots it.
    /// </summary>
    public static v3 MoveTowards(v3 current, v3 target, float maxDistanceDelta)
    {
        v3 delta = target - current;
        float sqrDist = delta.sqrMagnitude;
        if (sqrDist == 0f || (maxDistanceDelta >= 0f && sqrDist <= maxDistanceDelta * maxDistanceDelta))
        {
            return target;
        }
        float dist = (float)Math.Sqrt(sqrDist);
        return current + delta * (maxDistanceDelta / dist);
    }

    /// <summary>
    /// t is clamped to 0..1, as in Vector3.Lerp.
    /// </summary>
    public static v3 Lerp(v3 a, v3 b, float t)
    {
        t = t < 0f ? 0f : (t > 1f ? 1f : t);
        return new v3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    /// <summary>
    /// A point inside the unit sphere, drawn from the given generator so seeded worlds repeat.
    /// </summary>
    public static v3 random(System.Random random)
    {
        while (true)
        {
            v3 point = new v3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f);
            if (point.sqrMagnitude <= 1f)
            {
                return point;
            }
        }
    }

    public static v3 operator +(v3 a, v3 b) { return new v3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static v3 operator -(v3 a, v3 b) { return new v3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static v3 operator -(v3 a) { return new v3(-a.x, -a.y, -a.z); }
    public static v3 operator *(v3 a, float d) { return new v3(a.x * d, a.y * d, a.z * d); }
    public static v3 operator *(float d, v3 a) { return new v3(a.x * d, a.y * d, a.z * d); }

    // v3 and Vector3 convert into each other implicitly, so a sum of one of each would match both
    // types' operators; these exact matches settle it.
    public static v3 operator +(Vector3 a, v3 b) { return new v3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static v3 operator +(v3 a, Vector3 b) { return new v3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static v3 operator -(Vector3 a, v3 b) { return new v3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static v3 operator -(v3 a, Vector3 b) { return new v3(a.x - b.x, a.y - b.y, a.z - b.z); }

    /// <summary>
    /// Approximate, as Vector3's ==: closer than 1e-5 counts as equal. Equals stays exact, so
    /// dictionary keys and MBox change checks see every change.
    /// </summary>
    public static bool operator ==(v3 a, v3 b) { return (a - b).sqrMagnitude < 1e-10f; }
    public static bool operator !=(v3 a, v3 b) { return !(a == b); }
    public static bool operator ==(Vector3 a, v3 b) { return (a - b).sqrMagnitude < 1e-10f; }
    public static bool operator !=(Vector3 a, v3 b) { return !(a == b); }
    public static bool operator ==(v3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
    public static bool operator !=(v3 a, Vector3 b) { return !(a == b); }

    public static implicit operator Vector3(v3 v) { return new Vector3(v.x, v.y, v.z); }
    public static implicit operator v3(Vector3 v) { return new v3(v.x, v.y, v.z); }

    public bool Equals(v3 other)
    {
        return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
    }

    public override bool Equals(object obj)
    {
        return obj is v3 && Equals((v3)obj);
    }

    /// <summary>
    /// Built from the float bits only, so it is the same in every process; terrain generation
    /// seeds item placement from it.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            int hash = x.GetHashCode();
            hash = hash * 397 ^ y.GetHashCode();
            hash = hash * 397 ^ z.GetHashCode();
            return hash;
        }
    }

    public override string ToString()
    {
        return "(" + x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ", "
            + y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ", "
            + z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
