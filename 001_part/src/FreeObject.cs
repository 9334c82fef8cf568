/*
 * Gives world objects a free position and rotation that are either in world space or relative to a
 * parent FreeObject identified by ID. The parent ID is read in OnBuild and is only turned into a
 * live link by OnLoaded or SetConnected, which also register for the parent's destruction notice
 * and add this object to the parent's child list. Position changes update the manager's sectors
 * for an unparented object and for each of its children, and every change is pushed to the view
 * subscription when one is set.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class FreeObject : WorldObject
{
    public const string SKEY_Parent = "freeParent";

    /// <summary>
    /// Parent object ID, where 0 means unparented; when it is nonzero, position and rotation are
    /// relative to that parent.
    /// </summary>
    ulong connected_To = 0;
    FreeObject parent;

    /// <summary>
    /// Created on first AddChild or RemoveChild; SetPos moves these children between sectors
    /// together with this object.
    /// </summary>
    List<FreeObject> connectedObjects;

    v3 position;
    quat rotation;

    public const string SKEY_StartingPosition = "FsP";
    public const string SKEY_StartingTime = "FsT";
    v3 startingPos;
    float startingTime;
    bool startingPosSet;

    public const string SKEY_FollowerSoundOverride = "FollowerSoundOverride";
    protected int soundOverride = 0;

    public FreeObject(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
    }

    public FreeObject(ulong id, WorldManager manager, List<System.Type> propertyTypes, List<object> parameters) : base(id, manager, propertyTypes, parameters)
    {
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);

        connected_To = GetDataOrDefault(data, SKEY_Parent, (ulong)0);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);

        if (connected_To != 0)
        {
            data[SKEY_Parent] = connected_To;
        }
    }

    /// <summary>
    /// Reconnects to the saved parent without releasing a previous one, because nothing has been
    /// linked yet at load time.
    /// </summary>
    public virtual void OnLoaded()
    {
        if (connected_To != 0)
        {
            SetConnected(connected_To, false);
        }
    }

    public void SetConnected(ulong parent, bool unconnect_previous = true)
    {
        v3 pos;

        // With an existing parent, pos is the current world position under the old parent, which
        // is released from the destruction notice and from its child list.
        if (unconnect_previous && connected_To != 0)
        {
            pos = GetPos();
            WorldObject obj = manager.GetWorldObject(connected_To);
            if (obj != null)
            {
                obj.UnrequestDestructionNotice(GetID());
                (obj as FreeObject)?.RemoveChild(this);
            }
        }
        else
        {
            // Clearing the ID first makes GetPos return the raw stored value, which is used as the
            // previous sector position.
            connected_To = 0;
            pos = GetPos();
        }

        connected_To = parent;
        this.parent = manager.GetWorldObject(parent) as FreeObject;

        // The new parent ID must resolve to a FreeObject; the destruction notice makes
        // ObjectDestroyed fire when that parent goes away.
        this.parent.RequestDestructionNotice(GetID());
        this.parent.AddChild(this);
        manager.UpdateFreeObjectSector(this, pos, this.parent.GetPos(), true);

        if (subscription != null)
        {
            subscription.SetKey(SKEY_Parent, connected_To);
        }
    }

    public ulong parentID
    {
        get { return connected_To; }
    }

    public bool hasParent
    {
        get
        {
            return parent != null;
        }
    }

    public void Deparent()
    {
        if(parent == null)
        {
            return;
        }

        parent.RemoveChild(this);
        //unconnect for saving
        v3 worldPos = GetPos();
        quat worldRot = GetRotation();
        connected_To = 0;
        parent = null;
        this.SetPos(worldPos);
        this.SetRot(worldRot);

        if (subscription != null)
        {
            subscription.SetKey(SKEY_Parent, connected_To);
        }
    }

    public void SetNewLaunch(v3 newPos)
    {
        if (subscription != null)
        {
            subscription.SetKey(SKEY_StartingPosition, position);
        }
        SetPos(newPos);
    }

    public override void ObjectDestroyed(ulong id, bool cull)
    {
        base.ObjectDestroyed(id, cull);

        if(id == connected_To)
        {
            // A destroyed parent takes this object with it, credited to whoever destroyed the
            // parent.
            manager.DestroyFreeObject(this, parent.deletedBy, cull);
        }

        if(connectedObjects != null)
        {
            int count = connectedObjects.Count;
            for(int i=0;i<count;i++)
            {
                // Removes only the first child with the destroyed ID and then leaves the method.
                if(connectedObjects[i].id == id)
                {
                    connectedObjects.RemoveAt(i);
                    return;
                }
            }
        }
    }

    public void AddChild(FreeObject child)
    {
        connectedObjects = connectedObjects ?? new List<FreeObject>();
        connectedObjects.Add(child);
    }

    public void RemoveChild(FreeObject child)
    {
        connectedObjects = connectedObjects ?? new List<FreeObject>();
        connectedObjects.Remove(child);
    }

    public override v3 GetPos()
    {
        if (connected_To == 0)
        {
            return position;
        }
        else if (parent == null)
        {
            // Resolves the parent lazily from its ID; if no such object exists, the link is
            // cleared and the origin is returned.
            parent = manager.GetWorldObject(connected_To) as FreeObject;

            if (parent == null)
            {
                connected_To = 0;
                return new v3(0,0,0);
            }
        }

        // Recurses up the parent chain: the parent's world position plus this object's local
        // offset turned by the parent's rotation.
        v3 csPos = parent.GetPos();
        quat rotation = parent.GetRotation();
        return csPos + rotation * position;
    }

    /// <summary>
    /// Raw stored position, which is relative to the parent when parented, for saving.
    /// </summary>
    public v3 SavePos()
    {
        return position;
    }

    public override quat GetRotation()
    {
        if(connected_To == 0)
        {
            return rotation;
        }

        quat csRot = parent.GetRotation();
        return csRot * rotation;
    }

    public virtual void SetPos(v3 newPos, bool forceNoUpdate = false, bool forceUpdate = false)
    {
        v3 prevPos = GetPos();
        v3 prevRelativePos = position;

        position = newPos;

        if (subscription != null && !forceNoUpdate)
        {
            subscription.pos = position;
            // The view is marked dirty only when the stored value actually changed.
            if (position != prevRelativePos)
            {
                subscription.SetPosDirty();
            }
        }

        

        // Parented objects stop here because their sector follows the parent's position.
        if (connected_To != 0)
        {
            return;
        }
        manager.UpdateFreeObjectSector(this, prevPos, newPos, forceUpdate);
        if (connectedObjects != null)
        {
            int count = connectedObjects.Count;
            for (int i = 0; i < count; i++)
            {
                // Children are moved between sectors using this object's old and new positions.
                manager.UpdateFreeObjectSector(connectedObjects[i], prevPos, newPos, forceUpdate);
            }
        }


    }

    /// <summary>
    /// Copies all current state into a newly attached subscription so the view starts in sync.
    /// </summary>
    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        subscription.pos = position;
        subscription.rot = rotation;

        if (startingPosSet)
        {
            subscription.SetKey(SKEY_StartingPosition, startingPos);
            subscription.SetKey(SKEY_StartingTime, startingTime);
        }
        
        if(connected_To != 0)
        {
            subscription.SetKey(SKEY_Parent, connected_To);
        }

        subscription.SetPosDirty();
    }

    public void SetRot(quat newRot, bool forceNoUpdate = false)
    {
        rotation = newRot;
        if (subscription != null && !forceNoUpdate)
        {
            subscription.rot = rotation;
            subscription.SetRotDirty();
        }
    }

    public void SetStartingPos(v3 pos)
    {
        startingPos = pos;
        // Records the world manager's current time as the launch start, published together with
        // the position.
        startingTime = manager.time;
        startingPosSet = true;
        if (subscription != null)
        {
            subscription.SetKey(SKEY_StartingPosition, startingPos);
            subscription.SetKey(SKEY_StartingTime, startingTime);
        }
    }

    public void SetSoundOverride(int newSound)
    {
        soundOverride = newSound;
        if (subscription != null)
        {
            subscription.SetKey(SKEY_FollowerSoundOverride, newSound);
        }
    }
}
