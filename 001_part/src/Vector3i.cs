/*
 * Holds an integer x, y, z triple that protobuf-net stores as fields 1 to 3 and that compares by
 * value, so it can key dictionaries and sets.
 */
using System;
using ProtoBuf;

/// <summary>
/// Integer 3D position on the map; its ToString is a sector key in the save.
/// </summary>
[Serializable]
[ProtoContract]
public struct Vector3i : IEquatable<Vector3i>
{
    /// <summary>
    /// The ProtoMember numbers are the stored field ids, so changing them stops older data from
    /// reading back.
    /// </summary>
    [ProtoMember(1)] public int x;
    [ProtoMember(2)] public int y;
    [ProtoMember(3)] public int z;

    public Vector3i(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3i one { get { return new Vector3i(1, 1, 1); } }

    public bool Equals(Vector3i other)
    {
        return x == other.x && y == other.y && z == other.z;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector3i && Equals((Vector3i)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Each axis is multiplied by its own odd constant and the results XORed, wrapping on
            // overflow, e.g. (1, 0, 0) hashes to 73856093.
            return x * 73856093 ^ y * 19349663 ^ z * 83492791;
        }
    }

    public override string ToString()
    {
        // Invariant culture keeps the key text the same on every machine, e.g. (-1, 2, 3) gives
        // "(-1, 2, 3)".
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        return "(" + x.ToString(inv) + ", " + y.ToString(inv) + ", " + z.ToString(inv) + ")";
    }
}
