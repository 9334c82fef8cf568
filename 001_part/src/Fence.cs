/*
 * Places a fence as a world object defined by start and end points. The points are loaded from and
 * saved under "fence_start" and "fence_end", and are also pushed to the view subscription for
 * FenceViewer. On build, the fence adds a 2D segment to the manager's line set using the points' x
 * and z, and keeps the returned node so the segment can be removed on destroy.
 */
using System.Collections.Generic;
using UnityEngine;

public class FenceParameters : ScriptableObject
{
    public float maxDistance = 8f;
}

[DataDefinition(typeof(FenceParameters))]
public class Fence : FreeObject
{
    public v3 startPos;

    public v3 endPos;

    private LinkedListNode<LSeg> segmentNode;

    public Fence(ulong id, WorldManager manager, int itemType)
        : base(id, manager, itemType)
    {
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        // A missing key leaves that point at its default value.
        if (data.ContainsKey("fence_start"))
        {
            startPos = (v3)data["fence_start"];
        }
        if (data.ContainsKey("fence_end"))
        {
            endPos = (v3)data["fence_end"];
        }
        // The height is dropped; only x and z form the segment.
        manager.lines.AddSegment(new Vector2(startPos.x, startPos.z), new Vector2(endPos.x, endPos.z), out segmentNode, -5);
    }

    public override void OnDestroy(bool cull, ulong byObject)
    {
        base.OnDestroy(cull, byObject);
        // The node is null if OnBuild never ran, so the removal is skipped in that case.
        if (segmentNode != null)
        {
            manager.lines.RemoveSegment(segmentNode);
        }
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        data["fence_start"] = startPos;
        data["fence_end"] = endPos;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        subscription.SetKey("fence_start", startPos, false);
        subscription.SetKey("fence_end", endPos, false);
    }
}
