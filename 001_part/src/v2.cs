using System;
using ProtoBuf;
using UnityEngine;

/// <summary>
/// The game's own 2D vector, used for control inputs and mesh UVs. It can be saved by protobuf-net
/// and stored in subscriptions, and it converts from UnityEngine.Vector2.
/// </summary>
[Serializable]
[ProtoContract]
public struct v2 : IEquatable<v2>
{
    [ProtoMember(1)] public float x;
    [ProtoMember(2)] public float y;

    public v2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static v2 zero { get { return new v2(0f, 0f); } }

    public Vector2 vector2
    {
        get
        {
            return new Vector2(x, y);
        }
        set
        {
            x = value.x;
            y = value.y;
        }
    }

    public static v2 operator *(float d, v2 a) { return new v2(a.x * d, a.y * d); }

    public static implicit operator v2(Vector2 v) { return new v2(v.x, v.y); }

    public bool Equals(v2 other)
    {
        return x.Equals(other.x) && y.Equals(other.y);
    }

    public override bool Equals(object obj)
    {
        return obj is v2 && Equals((v2)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return x.GetHashCode() * 397 ^ y.GetHashCode();
        }
    }

    public override string ToString()
    {
        return "(" + x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ", "
            + y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
