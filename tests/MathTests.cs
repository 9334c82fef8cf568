/*
 * Each fact builds the same inputs in the game's types and in Unity's, runs one operation on both
 * and compares the results through Close. v3 converts implicitly to Vector3, which lets one set of
 * values feed both sides. The noise fact instead switches between saved hash tables and checks
 * that every sample repeats or changes with the table. The sector fact checks fixed positions
 * against hand-floored indices.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// The game's own maths (v3, quat, Noise, sectors), which the world simulation uses off the main
// thread in place of the engine's, must give the engine's answers.
public class MathTests
{
    /// <summary>
    /// The v3 result is converted through its vector3 property and passes if it lies within 1e-4 of
    /// the expected point.
    /// </summary>
    static void Close(Vector3 expected, v3 actual)
    {
        Assert.True((expected - actual.vector3).magnitude < 1e-4f, $"expected {expected}, got {actual}");
    }

    [Fact]
    public void V3GivesTheSameResultsAsVector3()
    {
        v3 a = new v3(1f, -2f, 3f), b = new v3(-4f, 0.5f, 2f);
        Vector3 va = a, vb = b;

        Assert.Equal(Vector3.Dot(va, vb), v3.dot(a, b), 4);
        Close(Vector3.Cross(va, vb), v3.cross(a, b));
        Close(va.normalized, a.normalized);
        // A length of 1e-7 is too short to normalize, so the result must be the zero vector and
        // not a blown-up or NaN one.
        Close(Vector3.zero, new v3(1e-7f, 0f, 0f).normalized);
        Close(Vector3.MoveTowards(va, vb, 1.5f), v3.MoveTowards(a, b, 1.5f));
        // A step of 100 is longer than the distance to b, so MoveTowards must stop exactly on b
        // instead of overshooting.
        Close(vb, v3.MoveTowards(a, b, 100f));
        // Unity's Lerp clamps t to [0, 1], so with t = 1.7 both sides must land on b.
        Close(Vector3.Lerp(va, vb, 1.7f), v3.Lerp(a, b, 1.7f));
        Close(va + vb * 2f - (-va), a + b * 2f - (-a));
        // The y component is dropped: sqrt(3² + 4²) = 5, and the 10 plays no part.
        Assert.Equal(5f, new v3(3f, 10f, 4f).flatMagnitude, 4);
    }

    [Fact]
    public void QuatRotatesAndComposesAsQuaternion()
    {
        // quat.AngleAxis takes radians, so PI/3 matches Unity's 60 degrees, and the axis (0, 2, 0)
        // has to be normalized to match Vector3.up.
        quat q1 = quat.AngleAxis(Mathf.PI / 3f, new v3(0f, 2f, 0f)); // radians, unnormalized axis
        quat q2 = quat.AngleAxis(-0.4f, new v3(1f, 0f, 1f));
        Quaternion u1 = Quaternion.AngleAxis(60f, Vector3.up);
        Quaternion u2 = Quaternion.AngleAxis(-0.4f * Mathf.Rad2Deg, new Vector3(1f, 0f, 1f));
        v3 v = new v3(1f, 2f, -3f);

        Close(u1 * v.vector3, q1 * v);
        Close(u1 * u2 * v.vector3, q1 * q2 * v);
        // Both orders are checked because quaternion products do not commute; in q2 * q1 * v, q1
        // is applied first.
        Close(u2 * u1 * v.vector3, q2 * q1 * v);
        Close(v.vector3, quat.identity * v);
        // An axis of zero length cannot be normalized, and the rotation it gives must leave v
        // unchanged whatever the angle.
        Close(v.vector3, quat.AngleAxis(1f, new v3(0f, 0f, 0f)) * v);
    }

    [Fact]
    public void NoiseRepeatsForTheSameHashAndDiffersForAnother()
    {
        var points = new[] { new Vector3(0.3f, 1.7f, 0f), new Vector3(12.25f, -4.5f, 0f), new Vector3(-7.1f, 3.3f, 0f) };
        // Each call gives twelve values in a fixed order: four noise functions at each of the
        // three points.
        float[] Sample() => points.SelectMany(p => new[] {
            Noise.Simplex2D(p, 0.5f).value, Noise.SimplexValue2D(p, 1f).value,
            Noise.Value2D(p, 0.5f).value, Noise.Simplex1D(p, 0.7f).value }).ToArray();

        int[] saved = Noise.RegenerateHash();
        float[] first = Sample();
        int[] other = Noise.RegenerateHash();
        float[] second = Sample();
        Noise.SetHash(null); // refused: the current table stays
        Assert.Equal(second, Sample());

        // A copy is passed, so the restored result depends on the table's contents and not on it
        // being the same array.
        Noise.SetHash((int[])saved.Clone());
        Assert.Equal(first, Sample());
        Assert.NotEqual(first, second);
        Noise.SetHash(other);
        Assert.Equal(second, Sample());
        Assert.All(first, f => Assert.InRange(f, -1.5f, 1.5f));
    }

    [Fact]
    public void SectorIndexFloorsPositionsToHundredUnitSquaresOnTheGround()
    {
        Assert.Equal(new Vector2i(0, 0), WorldManager.SectorIndex(new v3(0f, 500f, 99.9f)));
        // Flooring rather than truncation: x = -0.5 goes to sector -1 and z = 250 goes to sector
        // 2.
        Assert.Equal(new Vector2i(-1, 2), WorldManager.SectorIndex(new v3(-0.5f, 0f, 250f)));
        Assert.Equal(new Vector2i(1, -1), WorldManager.SectorIndex(new v3(100f, 0f, -100f)));
        // The integer overload takes its sector from the first and third components: -101 floors
        // to -2 and 150 to 1.
        Assert.Equal(new Vector2i(-2, 1), WorldManager.SectorIndex(new Vector4i(-101, 7, 150, 0)));
    }
}
