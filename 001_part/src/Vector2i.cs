using System;
using ProtoBuf;

/// <summary>
/// Integer 2D index, used for world sectors (x is world x / 100, y is world z / 100). Its
/// ToString is the sector's key in the save, so the text form must not change.
/// </summary>
[Serializable]
[ProtoContract]
public struct Vector2i : IEquatable<Vector2i>
{
    [ProtoMember(1)] public int x;
    [ProtoMember(2)] public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    /// <summary>
    /// Steps along the grid, e.g. (0, 0) to (2, -3) is 5.
    /// </summary>
    public int ManhattanDistance(Vector2i other)
    {
        return Math.Abs(x - other.x) + Math.Abs(y - other.y);
    }

    public static Vector2i operator +(Vector2i a, Vector2i b) { return new Vector2i(a.x + b.x, a.y + b.y); }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i && Equals((Vector2i)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return x * 73856093 ^ y * 19349663;
        }
    }

    public override string ToString()
    {
        return "(" + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
