/*
 * Moves a ground-bound world object toward a target while keeping it clear of obstacles.
 * CollisionMove pushes the target position away from nearby collidable objects and fence segments.
 * If the resulting step crosses a fence, it falls back to the current position. The lists of
 * nearby objects and fences are cached and refreshed about once a second. MoveForward and
 * SetRotFacing place an object on the terrain height and tilt it to match the local slope.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GroundBasedMovementUtility
{
    private WorldManager worldManager;

    private float worldRadius;

    private WorldObject forObject;

    private Func<WorldObject, bool> nearbyCheck;
    
    private List<ulong> ignoreList = new List<ulong>();

    public bool floating = false;

    public GroundBasedMovementUtility(WorldManager worldManager, WorldObject forObject)
    {
        this.worldManager = worldManager;
        this.forObject = forObject;
        nearbyCheck = NearbyCheck;
        nearby = new List<WorldObject>();
        nearestFences = new LSeg?[12];
        // Without an owning object, the collision radius is 1.
        worldRadius = forObject == null ? 1f : forObject.item.worldRadius;
    }

    public void AddIgnoredObject(ulong ignored)
    {
        ignoreList.Add(ignored);
    }

    /// <summary>
    /// Skips the object itself. It keeps buildables that lack NoCollision, and anything that has
    /// Collideable.
    /// </summary>
    private bool NearbyCheck(WorldObject w)
    {
        if (w == forObject) return false;

        bool buildableCheck = Item.BuildableCategory(w.item.category) && w.GetProperty<NoCollision>() == null;
        bool collideableCheck = w.GetProperty<Collideable>() != null;

        return buildableCheck || collideableCheck;
    }

    private LSeg?[] nearestFences;

    private List<WorldObject> nearby;

    private float lastNearbyFenceCheck = 0f;
    private float lastNearbyCheck = 0f;

    public v3 CollisionMove(v3 currentPos, v3 targetPos, float dt)
    {
        v3 originalDir = currentPos;
        Vector2 originalDir2D = new Vector2(originalDir.x, originalDir.z);

        v3 totalPos = targetPos;
        Vector2 totalPos2D = new Vector2(totalPos.x, totalPos.z);

        // Refreshes the nearby list after at least one second, plus up to 0.1 seconds of random
        // delay. The search radius is this object's radius plus 2.5.
        if (worldManager.time - lastNearbyCheck > 1f)
        {
            lastNearbyCheck = worldManager.time + worldManager.NextFloat() * 0.1f;
            nearby.Clear();
            nearby.AddRange(worldManager.GetNearbyObjects(currentPos, worldRadius + 2.5f, nearbyCheck));
        }

        if (nearby != null)
        {
            for (int i = 0; i < nearby.Count; i++)
            {
                if (!ignoreList.Contains(nearby[i].GetID()))
                {
                    // The push distance is the sum of both radii, so the two circles just touch.
                    totalPos = PushAwayFrom(totalPos, nearby[i].GetPos(), originalDir, nearby[i].item.worldRadius + worldRadius, dt);
                }
            }
        }
        
        if (worldManager.time - lastNearbyFenceCheck > 1f)
        {
            lastNearbyFenceCheck = worldManager.time + worldManager.NextFloat() * 0.2f;
            // Refills the 12 cached fence slots. Slots it does not fill are checked with HasValue
            // below.
            worldManager.lines.NearestSegments(totalPos2D, -5, nearestFences);
        }

        for (int i = 0; i < nearestFences.Length; i++)
        {
            if (nearestFences[i].HasValue)
            {
                totalPos2D = new Vector2(totalPos.x, totalPos.z);
                Vector2 point = MathHelper.LineSegmentNearestPoint(nearestFences[i].Value.v1, nearestFences[i].Value.v2, totalPos2D);
                // The nearest point keeps the mover's own height, so the push works in the
                // horizontal plane.
                v3 point3 = new v3(
                    point.x,
                    totalPos.y,
                    point.y);

                totalPos = PushAwayFrom(totalPos, point3, originalDir, worldRadius + 1f, dt);
            }
        }

        for (int i = 0; i < nearestFences.Length; i++)
        {
            if (nearestFences[i].HasValue)
            {
                totalPos2D = new Vector2(totalPos.x, totalPos.z);

                // Tests the step from the adjusted position back to the current one. If it crosses
                // any fence within a 0.05 tolerance, the move is cancelled.
                if (MathHelper.LineSegmentsIntersection
                (nearestFences[i].Value.v1, nearestFences[i].Value.v2,
                    totalPos2D, originalDir2D, 0.05f))
                {
                    totalPos = originalDir;
                    break;
                }
            }

        }

        return totalPos;
    }

    /// <summary>
    /// Moves totalPos only when it is closer than targetDistance to pos. It pushes outward along
    /// the line from pos, or toward towards when the two points coincide.
    /// </summary>
    private v3 PushAwayFrom(v3 totalPos, v3 pos, v3 towards, float targetDistance, float dt)
    {
        v3 towardsPos = pos;

        v3 awayDir = totalPos - pos;

        float targetDistanceSqr = targetDistance * targetDistance;
        float distSqr = awayDir.sqrMagnitude;

        if (distSqr < targetDistanceSqr)
        {
            v3 pushAwayPos;

            if (distSqr == 0f)
            {
                pushAwayPos = pos + (towards - towardsPos).normalized * targetDistance;
            }
            else
            {
                pushAwayPos = pos + awayDir.normalized * targetDistance;
            }

            // Eases toward the pushed position instead of snapping. Example: dt 0.05 gives a
            // factor of 0.525. Any dt of about 0.095 or more moves the full way.
            totalPos = v3.Lerp(totalPos, pushAwayPos, Mathf.Clamp01(10.5f * dt));

            // Ground height is reapplied after the push unless the object is floating.
            if (!floating)
            totalPos.y = TetraConstruct.HeightFuncSafe(totalPos);
        }

        return totalPos;
    }



    /// <summary>
    /// Steps along direction by speed*dt and snaps to the terrain height. A zero direction faces
    /// v3.forward.
    /// </summary>
    public void MoveForward(v3 pos, v3 direction, float speed, float dt, out v3 newPos, out quat newRot)
    {
        newPos = pos + (direction) * (speed) * dt;
        newPos.y = TetraConstruct.HeightFuncSafe(newPos);

        if (direction.sqrMagnitude > 0)
        {
            newRot = SetRotFacing(pos, direction);

        }
        else
        {
            newRot = SetRotFacing(pos, v3.forward);
        }
    }

    public quat SetRotFacing(Vector3 pos, Vector3 dir)
    {
        quat zUp = quat.AngleAxis(Mathf.Atan2(dir.x, dir.z), Vector3.up);

        var normal = TetraConstruct.HeightFuncSafeFull(pos);

        // Crossing the two slope vectors gives (-dx, 1, -dy). On flat ground that is (0, 1, 0), so
        // no tilt is applied.
        v3 tangent = v3.cross(new v3(1, normal.derivative.x, 0), new v3(0, -normal.derivative.y, -1));

        // The yaw is applied first, then the tilt from up onto the slope normal.
        return new quat(Quaternion.FromToRotation(Vector3.up, tangent)) * zUp;
    }
}
