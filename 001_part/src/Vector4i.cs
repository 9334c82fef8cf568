using System;
using ProtoBuf;

/// <summary>
/// Integer grid position: x, y and z are world units (WorldManager.WorldPos maps them one to one)
/// and w is a fourth grid coordinate that the grid code leaves at 0. Used as a hash key by the
/// path finder and the terrain sets.
/// </summary>
[Serializable]
[ProtoContract]
public struct Vector4i : IEquatable<Vector4i>
{
    [ProtoMember(1)] public int x;
    [ProtoMember(2)] public int y;
    [ProtoMember(3)] public int z;
    [ProtoMember(4)] public int w;

    public Vector4i(int x, int y, int z, int w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Vector4i zero { get { return new Vector4i(0, 0, 0, 0); } }
    public static Vector4i one { get { return new Vector4i(1, 1, 1, 1); } }

    public float magnitude { get { return (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w); } }

    /// <summary>
    /// Grid steps from the origin, e.g. (1, -2, 3, 0) gives 6.
    /// </summary>
    public int ManhattanDistance()
    {
        return Math.Abs(x) + Math.Abs(y) + Math.Abs(z) + Math.Abs(w);
    }

    public static Vector4i operator +(Vector4i a, Vector4i b) { return new Vector4i(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }
    public static Vector4i operator -(Vector4i a, Vector4i b) { return new Vector4i(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
    public static bool operator ==(Vector4i a, Vector4i b) { return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w; }
    public static bool operator !=(Vector4i a, Vector4i b) { return !(a == b); }

    public bool Equals(Vector4i other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector4i && Equals((Vector4i)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ w * 50331653;
        }
    }

    public override string ToString()
    {
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        return "(" + x.ToString(inv) + ", " + y.ToString(inv) + ", " + z.ToString(inv) + ", " + w.ToString(inv) + ")";
    }
}
