/*
 * Models a pipe that carries items over time between two connected world objects, A and B, along a
 * polyline of positions. OnBuild restores state from a key-value dictionary that OnSave writes
 * back, and a line segment from the first to the last point stays registered in the manager's line
 * set until OnDestroy. Pushed items are stamped with the time they reach the far end, and Process
 * sets the inventory's time to the manager clock. Speed is read lazily from the two end nodes and
 * published to view subscriptions. Interact flips the flow by replacing the pipe with a reversed
 * copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(PipeParameters))]
public class Pipe : FreeMovementNode, IStackable, IInteractable
{
    [Debug]
    PipeInventory pipeInventory;
    public ulong objectA;
    public ulong objectB;
    public int connectionA;
    public int connectionB;
    v3[] positions;
    int stack;
    /// <summary>
    /// The three Pi_ keys go to view subscriptions and the lowercase pipe_ keys to save data;
    /// PipeStackKey is used for both.
    /// </summary>
    public const string PipePositionKey = "Pi_p";
    public const string PipeStackKey = "Pi_stack";
    public const string PipeSpeedKey = "Pi_speed";
    public const string inventoryStr = "pipe_inventory";
    public const string offsetStr = "pipe_time_offset";
    public const string objectAStr = "pipe_sideA";
    public const string objectBStr = "pipe_sideB";
    public const string connectionAStr = "pipe_connectionA";
    public const string connectionBStr = "pipe_connectionB";
    public const string positionStr = "pipe_positions";
    [Debug]
    float speedMultiplier;
    private bool speedCached;
    /// <summary>
    /// Handle needed to remove this pipe from manager.lines; it stays null when fewer than two
    /// positions exist.
    /// </summary>
    private LinkedListNode<LSeg> segmentNode;

    public Pipe(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        pipeInventory.SetSubscription(subscription);
        subscription.SetKey(PipePositionKey, positions,false);
        subscription.SetKey(PipeStackKey, stack, false);
        // Speed is cached before publishing so subscribers receive the end nodes' value rather
        // than the unset default of zero.
        CacheSpeed();
        subscription.SetKey(PipeSpeedKey, speedMultiplier, false);
    }

    public override void ClearSubscription()
    {
        base.ClearSubscription();
        pipeInventory.ClearSubscription();
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        data[inventoryStr] = pipeInventory;
        data[objectAStr] = objectA;
        data[objectBStr] = objectB;
        data[connectionAStr] = connectionA;
        data[connectionBStr] = connectionB;
        data[positionStr] = positions;
        // Records the clock at save time so OnBuild can shift item times onto the clock it loads
        // under.
        data[offsetStr] = manager.time;
        data[PipeStackKey] = stack;
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        if (data.ContainsKey(positionStr)) {
            // Positions are read first because a fresh inventory is sized from their count.
            positions = (v3[])data[positionStr];
        } else {
            positions = new v3[0];
        }
        if (data.ContainsKey(inventoryStr)) {
            pipeInventory = (PipeInventory)data[inventoryStr];
        } else {
            pipeInventory = new PipeInventory(positions.Length);
        }
        if(data.ContainsKey(objectAStr)){
            objectA = (ulong)data[objectAStr];
        }
        if(data.ContainsKey(objectBStr)){
            objectB = (ulong)data[objectBStr];
        }
        if (data.ContainsKey(connectionAStr)) {
            connectionA = (int)data[connectionAStr];
        }
        if (data.ContainsKey(connectionBStr)) {
            connectionB = (int)data[connectionBStr];
        }
        if(data.ContainsKey(offsetStr)){
            float offset = (float)data[offsetStr];
            // Passes how far the clock moved between save and load: saved at 100 and loaded at 5
            // gives -95.
            pipeInventory.OffsetInventoryTime(manager.time-offset);
        }
        if (data.ContainsKey(PipeStackKey)) {
            stack = (int)data[PipeStackKey];
        }
        inventory = pipeInventory;
        // The 2D segment joins only the first and last points on the x-z plane, ignoring height
        // and the points between, at this pipe's stack level.
        if (positions.Length > 1) {
            manager.lines.AddSegment(
                new Vector2(positions[0].x, positions[0].z),
                new Vector2(
                    positions[positions.Length - 1].x,
                    positions[positions.Length - 1].z),
                    out segmentNode,
                    stack);
        }
    }

    public void RemapInputOutput(ulong newA, ulong newB)
    {
        objectA = newA;
        objectB = newB;
    }

    public override void OnDestroy(bool cull, ulong byObject)
    {
        base.OnDestroy(cull, byObject);
        if(this.segmentNode!=null){
            manager.lines.RemoveSegment(segmentNode);
        }
    }

    void CacheSpeed()
    {
        // Takes the larger end multiplier and gives its reciprocal to the inventory: multipliers 1
        // and 2 make speedMultiplier 2 and pipe speed 0.5. A missing end sets both to 1, and once
        // the flag is set later calls skip the lookup.
        if(!speedCached){
            FreeMovementNode nodeA = (FreeMovementNode)manager.GetWorldObject(objectA);
            FreeMovementNode nodeB = (FreeMovementNode)manager.GetWorldObject(objectB);
            if(nodeA!=null && nodeB!=null){
                speedMultiplier = Math.Max(nodeA.PipeSpeedMultiplier(), nodeB.PipeSpeedMultiplier());

                pipeInventory.SetPipeSpeed(1/speedMultiplier);

                speedCached = true;
            } else {
                speedMultiplier=1;
                pipeInventory.SetPipeSpeed(1);
                speedCached = true;
            }
        }
    }

    public override void PushItems(InventoryItem item, int count, bool automated)
    {
        CacheSpeed();
        for(int i = 0; i < count; i++){
            // Item i is due at time + (points - i)/speed; with 5 points, speed 2 and time 10,
            // items 0, 1 and 2 are due at 12.5, 12 and 11.5.
            pipeInventory.PushItemTime(item, manager.time+(positions.Length-i)/speedMultiplier);
        }
    }
    public override bool CanPushItem(InventoryItem item, int count, bool automated)
    {
        // True only when the inventory would take the whole count at the arrival time of a
        // full-length trip.
        return pipeInventory.AcceptingItemTime(item,manager.time+((float)positions.Length)/speedMultiplier, automated)==count;
    }

    public override void Process()
    {
        pipeInventory.SetTime(manager.time);
    }

    public int GetStack()
    {
        return stack;
    }

    public void Interact(ulong player, PettingReader reader)
    {
        if(reader != null) {
            // a is the object at the B end and b the one at the A end, so the replacement runs
            // from B to A.
            FreeMovementNode a = manager.GetWorldObject(objectB) as FreeMovementNode, b = manager.GetWorldObject(objectA) as FreeMovementNode;
            if (a != null) {
                if (b != null) {
                    if (FreeMovementNode.ValidConnection(a.item, connectionB, b.item, connectionA, true)) {
                        // The old pipe goes first; the values for its reversed copy hold no
                        // inventory key, which OnBuild answers with a fresh inventory.
                        manager.DestroyObject(GetID(), player);

                        v3[] reversePipes = new v3[positions.Length];
                        for (int i = 0; i < positions.Length; i++)
                        {
                            reversePipes[i] = positions[positions.Length - i - 1];
                        }
                        Dictionary<string, object> values = new Dictionary<string, object>
                        {
                            [positionStr] = reversePipes,
                            [objectAStr] = objectB,
                            [objectBStr] = objectA,
                            [connectionAStr] = connectionB,
                            [connectionBStr] = connectionA,
                            [PipeStackKey] = stack
                        };
                        FreeMovementNode pipe = manager.AddNewFreeObject(GetItemType(), a.GetPos(), quat.identity, values) as FreeMovementNode;
                        // Connections are rewired in mirror image: slot 1 of the new pipe faces
                        // the old A end and slot 0 the old B end, and each end node links back to
                        // the new pipe's id.
                        pipe.AddConnection(1, connectionA, objectA);
                        pipe.AddConnectionMonitor(0, connectionB, objectB);

                        a.AddConnection(connectionB, 0, pipe.GetID());
                        b.AddConnectionMonitor(connectionA, 1, pipe.GetID());
                    }
                }
            }
        }
    }
}
