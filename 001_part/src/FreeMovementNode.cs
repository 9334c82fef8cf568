/*
 * Base for world objects that hold an inventory and pass items along numbered connection ports to
 * other nodes. OnBuild must run before anything else, because it creates the connection list from
 * saved data and asks the manager for ticks. Each Tick runs the subclass's Process, drops links
 * whose target object is gone, then hands items out round-robin over the output links. The list of
 * linked port indices is copied into the view subscription under ConnectedIDKeys whenever it
 * changes or a subscription is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ProtoBuf;

public abstract class FreeMovementNode : FreeObject, ITickRequester, IInventoryHolder
{
    public Inventory inventory;
    /// <summary>
    /// Created in OnBuild, so every method that reads it needs OnBuild to have run first.
    /// </summary>
    protected List<SavedConnection> savedConnections;
    /// <summary>
    /// Cached copy of the item's per-port direction table, filled on first read of connections.
    /// </summary>
    InputOutputCollider.InputOutput[] _connections = null;
    public InputOutputCollider.InputOutput[] connections
    {
        get
        {
            if (_connections == null)
            {
                _connections = item.movementNode_connections;
            }

            return _connections;
        }
    }

    /// <summary>
    /// Linear scan of the saved links; returns true as soon as any link uses this port, otherwise
    /// false.
    /// </summary>
    public bool IndexConnected(int index)
    {
        bool outVal = false;

        for (int i = 0; i < savedConnections.Count; i++)
        {
            if (savedConnections[i].index == index)
            {
                return true;
            }
        }      

        return outVal;
    }

    /// <summary>
    /// Protobuf tags 1 to 4 identify the fields in saved data, so renumbering a tag stops old saves
    /// from loading that field.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public struct SavedConnection
    {
        [ProtoMember(1)]
        public int index;
        [ProtoMember(2)]
        public int otherIndex;
        [ProtoMember(3)]
        public ulong connectedTo;
        [ProtoMember(4)]
        public bool useAsOutput;

        public SavedConnection(int index, int otherIndex, ulong connectedTo, bool useAsOutput)
        {
            this.index = index;
            this.otherIndex = otherIndex;
            this.connectedTo = connectedTo;
            this.useAsOutput = useAsOutput;
        }
    }

    /// <summary>
    /// Key under which the linked port indices are published; FreeMovementNodeViewer reads the same
    /// key to hide colliders on linked ports.
    /// </summary>
    public const string ConnectedIDKeys = "fM_c";

    const string savedConnectionString = "freeMover_savedConnections";
    protected FreeMovementNode(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
    }

    public Inventory GetInventory()
    {
        return inventory;
    }

    public void AddConnection(int index, int otherIndex, ulong toObject)
    {
        // The port index wraps by the connection count, so with 4 ports an index of 5 is stored as
        // 1; otherIndex is stored unchanged. useAsOutput true lets Tick push items through this
        // link.
        SavedConnection connection = new SavedConnection(index % connections.Length, otherIndex, toObject, useAsOutput: true);
        savedConnections.Add(connection);

        UpdateConnectionSubscriptions();
    }

    public void AddConnectionMonitor(int index, int otherIndex, ulong toObject)
    {
        // Same as AddConnection but with useAsOutput false: the link is recorded, published and
        // cascaded on destroy, yet Tick never pushes items through it.
        SavedConnection connection = new SavedConnection(index % connections.Length, otherIndex, toObject, useAsOutput: false);
        savedConnections.Add(connection);

        UpdateConnectionSubscriptions();
    }

    public static bool ValidConnection(Item objectA, int indexA, Item objectB, int indexB, bool strict=false)
    {
        InputOutputCollider.InputOutput ioA = objectA.movementNode_connections[indexA];
        InputOutputCollider.InputOutput ioB = objectB.movementNode_connections[indexB];

        // Two ports of the same direction are rejected unless both are Both; e.g. Input to Input
        // fails, Output to Input passes, and Both to Both passes.
        if(ioA == ioB && (ioA != InputOutputCollider.InputOutput.Both))
        {
            return false;
        }

        // Strict mode also requires side A to be a real port and side B not to be output-only.
        if (strict)
        {
            if(ioA == InputOutputCollider.InputOutput.NotConnected)
            {
                return false;
            }

            if (ioB == InputOutputCollider.InputOutput.Output)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Subclasses can close a port; Tick checks this on both the sending and the receiving side
    /// before moving an item.
    /// </summary>
    protected virtual bool ConnectionOpen(int index)
    {
        return true;
    }

    public virtual float PipeSpeedMultiplier()
    {
        return 1.0f;
    }

    public override void SetSubscription(ViewSubscription sub)
    {
        base.SetSubscription(sub);

        UpdateConnectionSubscriptions();
    }

    void UpdateConnectionSubscriptions()
    {
        if(subscription != null)
        {
            int[] indecies = new int[savedConnections.Count];
            for (int i = 0; i < savedConnections.Count; i++)
            {
                indecies[i] = savedConnections[i].index;
            }
            subscription.SetKey(ConnectedIDKeys, indecies, true);
        }
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        // Registers for ticks before the connection list exists, so Tick relies on no tick
        // arriving until OnBuild finishes.
        manager.RequestTick(this);

        savedConnections = new List<SavedConnection>();
        if (data.ContainsKey(savedConnectionString))
        {
            SavedConnection[] savedArray = (SavedConnection[])data[savedConnectionString];
            for (int i = 0; i < savedArray.Length; i++)
            {
                // Saved links whose port index falls past the item's current connection table are
                // discarded on load, so indexing connections in Tick cannot run past the end.
                if(savedArray[i].index < item.movementNode_connections.Length)
                {
                    savedConnections.Add(savedArray[i]);
                }
            }
        }
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);

        // Stored as an array, which is the type OnBuild casts back to on load.
        data[savedConnectionString] = savedConnections.ToArray();
    }

    public override void OnDestroy(bool cull, ulong byObject)
    {
        base.OnDestroy(cull, byObject);

        // Pipe items skip the whole cascade; every other node destroys each linked object, naming
        // itself as the destroyer.
        if(item != ItemDatabase.singleton.pipeItem)
        {
            for (int i = 0; i < savedConnections.Count; i++)
            {
                manager.DestroyObject(savedConnections[i].connectedTo, GetID());
            }
            // Leftover items go to the destroying object's inventory, but only when a destroyer is
            // recorded and it holds an inventory.
            if(inventory != null && deletedBy > 0)
            {
                IInventoryHolder holder = manager.GetWorldObject(deletedBy) as IInventoryHolder;
                if(holder != null && holder.GetInventory() != null)
                {
                    inventory.PushToInventory(holder.GetInventory());
                }
            }
        }
    }

    public virtual void Process()
    {
        
    }

    public virtual void OnPush(InventoryItem item, int count, bool automated)
    {
        
    }

    public virtual void PushItems(InventoryItem item, int count, bool automated)
    {
        if(inventory != null)
        {
            inventory.PushItem(item, count, automated);
            OnPush(item, count, automated);
        }
    }

    /// <summary>
    /// Accepts only when the inventory would take the full count; a partial acceptance counts as
    /// refusal.
    /// </summary>
    public virtual bool CanPushItem(InventoryItem item, int count, bool automated)
    {
        return inventory != null && inventory.AcceptingItem(item, count, automated) == count;
    }
   
    /// <summary>
    /// Link slot where the next tick's round-robin search starts; it is set to one past the last
    /// link that received an item.
    /// </summary>
    int connectionOffset;
    public void Tick()
    {
        Process();


        // Removes links to objects the manager no longer knows; i-- rechecks the slot that shifted
        // down after RemoveAt.
        for (int i = 0; i < savedConnections.Count; i++)
        {
            if(manager.GetWorldObject(savedConnections[i].connectedTo) == null)
            {
                savedConnections.RemoveAt(i);
                UpdateConnectionSubscriptions(); 
                i--;
            }
        }

        if (inventory == null)
        {
            return;
        }
        if(savedConnections.Count == 0)
        {
            return;
        }

        // Tries each link at most once per tick, so a tick moves at most one item per output link
        // and stops early once the inventory is empty.
        int loops = 0;

        int index = 0;
        // Wraps the stored offset to the current link count, e.g. an offset of 4 with 3 links
        // starts at link 1.
        index = connectionOffset % savedConnections.Count;

        InventoryItem item = inventory.PeekItem(true);
        List<int> wi = this.item.movementNodeOutputs;

        //find next connection
        while(loops < savedConnections.Count && item != null)
        {
            // Sends only from a link marked as output whose own port is connected and open.
            if (connections[savedConnections[index].index] != InputOutputCollider.InputOutput.NotConnected && savedConnections[index].useAsOutput && ConnectionOpen(savedConnections[index].index))
            {
                FreeMovementNode otherNode = manager.GetWorldObject(savedConnections[index].connectedTo) as FreeMovementNode;
                if (otherNode != null && otherNode.CanPushItem(item, 1, true) && otherNode.ConnectionOpen(savedConnections[index].otherIndex))
                {
                    item = inventory.PopItem(true);
                    otherNode.PushItems(item, 1, true);
                    // Example with 3 links starting at 1: link 1 takes an item (offset 2), link 2
                    // refuses, link 0 takes one (offset 1), so the next tick starts again at link
                    // 1.
                    connectionOffset = index + 1;
                }
            }
            index++;
            index %= savedConnections.Count;
            loops++;
            // Peeks again after every step so the loop ends as soon as the inventory runs out.
            item = inventory.PeekItem(true);
        }

        
    }
}
