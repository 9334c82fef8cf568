using System;
using UnityEngine;

/// <summary>
/// Geometry, ballistics and small integer helpers. Nothing here touches the engine, so the world
/// simulation may call it from any thread.
/// </summary>
public static class MathHelper
{
    /// <summary>
    /// Gravity of a launched object, the same pull as Unity's default physics gravity.
    /// </summary>
    public const float ballisticGravity = 9.81f;
    /// <summary>
    /// Spin of a launched object in degrees per second.
    /// </summary>
    public const float ballisticSpinSpeed = 360f;
    /// <summary>
    /// Shortest flight, so a launch to a point right beside the start still arcs.
    /// </summary>
    public const float minimumBallisticTime = 0.3f;

    /// <summary>
    /// A flight from start to target under gravity. usingT is the flight time in seconds; the
    /// object spins rotationSpeed degrees per second about rotationAxis, counted back from the
    /// start rotation, so a start rotation of endRot turned forward by rotationSpeed * usingT
    /// lands exactly on endRot.
    /// </summary>
    public struct BallisticInfo
    {
        public v3 start;
        public v3 target;
        public v3 velocity;
        public float gravity;
        public float usingT;
        public quat startRot;
        public quat endRot;
        public v3 rotationAxis;
        public float rotationSpeed;
    }

    /// <summary>
    /// The flight time grows with the ground distance as a 45 degree throw over flat ground
    /// would (about 1.4 s for 10 units); the launch velocity is then solved so the arc ends
    /// exactly on target, whatever the height difference.
    /// </summary>
    public static BallisticInfo CalculateBallisticInfo(v3 start, v3 target, quat startRot, quat endRot, v3 rotationAxis)
    {
        BallisticInfo info;
        info.start = start;
        info.target = target;
        info.gravity = ballisticGravity;
        info.startRot = startRot;
        info.endRot = endRot;
        info.rotationAxis = rotationAxis.sqrMagnitude > 1e-8f ? rotationAxis.normalized : v3.up;
        info.rotationSpeed = ballisticSpinSpeed;

        float flatDistance = (float)Math.Sqrt(v3.FlatSqrDistance(start, target));
        info.usingT = Math.Max(minimumBallisticTime, (float)Math.Sqrt(2f * flatDistance / ballisticGravity));

        float t = info.usingT;
        v3 delta = target - start;
        info.velocity = new v3(delta.x / t, (delta.y + 0.5f * ballisticGravity * t * t) / t, delta.z / t);
        return info;
    }

    /// <summary>
    /// Position and rotation time seconds into the flight; at usingT the position is the target.
    /// </summary>
    public static void BallisticTrajectory(BallisticInfo info, float time, out v3 pos, out quat rot)
    {
        pos = new v3(
            info.start.x + info.velocity.x * time,
            info.start.y + info.velocity.y * time - 0.5f * info.gravity * time * time,
            info.start.z + info.velocity.z * time);
        rot = info.startRot * quat.AngleAxis(-info.rotationSpeed * time * Mathf.Deg2Rad, info.rotationAxis);
    }

    /// <summary>
    /// A normally distributed value (Box-Muller) with the given mean and standard deviation. The
    /// generator is taken by value, so the caller's copy does not advance: the same seeded
    /// generator always gives the same value.
    /// </summary>
    public static float NextGaussian(Unity.Mathematics.Random random, float mean, float standardDeviation)
    {
        double u1 = 1.0 - random.NextDouble();
        double u2 = random.NextDouble();
        double normal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
        return (float)(mean + standardDeviation * normal);
    }

    /// <summary>
    /// The point of segment a-b nearest to point; a zero-length segment gives a.
    /// </summary>
    public static Vector2 LineSegmentNearestPoint(Vector2 a, Vector2 b, Vector2 point)
    {
        float dx = b.x - a.x;
        float dy = b.y - a.y;
        float lengthSqr = dx * dx + dy * dy;
        if (lengthSqr < 1e-12f)
        {
            return a;
        }
        float t = ((point.x - a.x) * dx + (point.y - a.y) * dy) / lengthSqr;
        t = t < 0f ? 0f : (t > 1f ? 1f : t);
        return new Vector2(a.x + dx * t, a.y + dy * t);
    }

    /// <summary>
    /// Whether segments a1-a2 and b1-b2 cross. The crossing must lie more than tolerance (a
    /// fraction of each segment's length) inside both segments, so segments that only touch at
    /// their ends, like fences joined end to end, do not count. Parallel segments never cross.
    /// </summary>
    public static bool LineSegmentsIntersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, float tolerance)
    {
        float rx = a2.x - a1.x, ry = a2.y - a1.y;
        float sx = b2.x - b1.x, sy = b2.y - b1.y;
        float denominator = rx * sy - ry * sx;
        if (Math.Abs(denominator) < 1e-9f)
        {
            return false;
        }
        float qx = b1.x - a1.x, qy = b1.y - a1.y;
        float t = (qx * sy - qy * sx) / denominator;
        float u = (qx * ry - qy * rx) / denominator;
        return t > tolerance && t < 1f - tolerance && u > tolerance && u < 1f - tolerance;
    }

    /// <summary>
    /// Distance from point to the endless line through linePoint along direction; with a zero
    /// direction, the distance to linePoint.
    /// </summary>
    public static float LinePointDistance(Vector2 linePoint, Vector2 direction, Vector2 point)
    {
        float length = (float)Math.Sqrt(direction.x * direction.x + direction.y * direction.y);
        float px = point.x - linePoint.x;
        float py = point.y - linePoint.y;
        if (length < 1e-6f)
        {
            return (float)Math.Sqrt(px * px + py * py);
        }
        return Math.Abs(px * direction.y - py * direction.x) / length;
    }

    public static int min(int a, int b)
    {
        return a < b ? a : b;
    }

    public static int max(int a, int b)
    {
        return a > b ? a : b;
    }

    public static int ClampI(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// The index-th cell of a square spiral around (0, 0): 0 is (0, 0), then (1, 0), (1, 1),
    /// (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1), then the next ring from (2, -1). The
    /// first (2k+1)^2 cells are exactly the square of radius k.
    /// </summary>
    public static Vector2i SpiralCurve(int index)
    {
        if (index <= 0)
        {
            return new Vector2i(0, 0);
        }
        // Ring k holds cells (2k-1)^2 .. (2k+1)^2 - 1, 8k of them, walked up the right side, left
        // along the top, down the left side and right along the bottom.
        int k = (int)Math.Ceiling((Math.Sqrt(index + 1) - 1) / 2);
        while ((2 * k + 1) * (2 * k + 1) <= index) k++;
        while (k > 1 && (2 * k - 1) * (2 * k - 1) > index) k--;
        int step = index - (2 * k - 1) * (2 * k - 1);
        int side = step / (2 * k);
        int along = step % (2 * k);
        switch (side)
        {
            case 0: return new Vector2i(k, -k + 1 + along);
            case 1: return new Vector2i(k - 1 - along, k);
            case 2: return new Vector2i(-k, k - 1 - along);
            default: return new Vector2i(-k + 1 + along, -k);
        }
    }
}
