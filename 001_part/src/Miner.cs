/*
 * Mines one unit at a time from a resource found at a fixed offset in front of the object and
 * stores it in a single crate inventory. OnBuild restores the inventory and production timing from
 * saved data. OnLoaded finds the neighbouring resource. Process, run repeatedly, produces once the
 * interval has passed and the crate has room, destroys the resource when it is used up, and then
 * publishes its state. The boxed fields are set on the view subscription under short keys that
 * MinerUI and MinerViewer read.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(MinerParameters))]
public class Miner : FreeMovementNode
{
    private CrateInventory crateInv;
    
    private float lastProduction;

    [Debug] private MBox<bool> animating = new MBox<bool>(false); 
    private MBox<int> remaining = new MBox<int>(0);
    [Debug] private MBox<float> rate = new MBox<float>(0);
    [Debug] private MBox<float> startTime = new MBox<float>(float.MaxValue);
    [Debug] private MBox<int> neighborItem = new MBox<int>(-1);

    private float speedMultiplier;
    private v3 offset;

    [Debug]
    private WorldObject currentNeighbor;

    private const string offsetStr = "miner_productionOffset";
    private const string invStr = "miner_inventory";

    public Miner(ulong id, WorldManager manager, int type) : base(id, manager, type)
    {
    }

    public override void OnSave(Dictionary<string, System.Object> data)
    {
        base.OnSave(data);
        data[offsetStr] = manager.time - lastProduction;
        data[invStr] = crateInv;
    }

    public override void OnBuild(Dictionary<string, System.Object> data)
    {
        base.OnBuild(data);

        var castPars = item.buildParameters as MinerParameters;

        int stackSize = castPars.inventorySize;
        offset = castPars.miningOffset;

        // A missing key or a null saved value falls back to a fresh crate with one entry of
        // stackSize stacks.
        crateInv = data.ContainsKey(invStr) ? ((CrateInventory)data[invStr]) : new CrateInventory(1, stackSize);
        crateInv = crateInv == null ? new CrateInventory(1, stackSize) : crateInv; 
        // If the saved crate has a different stack count than the parameters now require, its
        // contents are pushed into a correctly sized crate, which replaces it.
        if(crateInv.stacks.Count != stackSize)
        {
            CrateInventory newCrate = new CrateInventory(1, stackSize);
            crateInv.PushToInventory(newCrate);
            crateInv = newCrate;
        }
        inventory = crateInv;

        if (data.ContainsKey(offsetStr))
        {
            lastProduction = manager.time - (float)data[offsetStr];
        }
        else
        {
            lastProduction = manager.time;
        }
        // startTime is what the view measures progress from; it tracks lastProduction except while
        // the crate is full.
        startTime.value = lastProduction;

        speedMultiplier = castPars.speedMultiplier;
    }

    public override void OnLoaded()
    {
        base.OnLoaded();
        CheckNeighbor();
    }

    private void CheckNeighbor()
    {
        // Probes the point at the rotated offset from the miner and takes the first resource
        // within radius 1; if none is found, currentNeighbor is left as it was.
        v3 pos = GetPos() + GetRotation() * offset;
        List<WorldObject> neighbors = manager.GetNearbyWorldObjectsWithProperty<Resource>(pos, 1);
        if (neighbors.Count > 0)
        {
            currentNeighbor = neighbors[0];
        }
    }

    public int resourcesRemaining { get {
            if (currentNeighbor != null)
            {
                return currentNeighbor.GetProperty<Resource>().currentResources;
            }
            else
            {
                return 0;
            }
        } }

    public float ProductionRate()
    {
        if (currentNeighbor != null)
        {
            // Units per 60 time units; e.g. interval 30 and multiplier 2 give 60 * 2 / 30 = 4.
            return 60 * speedMultiplier / (float)currentNeighbor.GetProperty<Resource>().miningInterval;
        }
        else
        {
            return 0;
        }
    }

    public float ProductionPercentage()
    {
        if(currentNeighbor != null)
        {
            int interval = currentNeighbor.GetProperty<Resource>().miningInterval;
            // Fraction of the interval elapsed, clamped to at most 1; it divides by interval times
            // the multiplier.
            float result = ((manager.time - lastProduction) / (interval * speedMultiplier));
            return (Mathf.Min(1,result));
        } else
        {
            return 0;
        }
    }

    public override void Process()
    {
        if(currentNeighbor != null)
        {
            // A neighbour flagged for deletion is dropped, and no new neighbour is searched for
            // here.
            if(currentNeighbor.deleteFlag)
            {
                currentNeighbor = null;
                return;
            }
            Resource resource = currentNeighbor.GetProperty<Resource>();
            int miningInt = resource.miningInterval;
            bool hasResources = resource.currentResources > 0;
            // The interval is shortened by the multiplier; e.g. interval 10 and multiplier 2 allow
            // one unit every 5 time units.
            bool reachedInterval = lastProduction + miningInt / speedMultiplier <= manager.time;
            // Counts as accepting only when the inventory can take exactly one more unit of the
            // mined item.
            bool isAccepting = inventory.AcceptingItem(resource.miningItem.inventoryItem, 1) == 1;

            if (hasResources && reachedInterval && isAccepting)
            {
                inventory.PushItem(resource.miningItem.inventoryItem, 1);
                resource.currentResources--;
                lastProduction = manager.time;

                startTime.value = lastProduction;
            } else if(!isAccepting)
            {
                startTime.value = float.MaxValue;
                lastProduction = manager.time;
            } 
            if (resource.currentResources <= 0)
            {
                if (resource.leaveOnDestroy != null)
                {
                    manager.AddNewFreeObject(resource.leaveOnDestroy.type, currentNeighbor.GetPos(), currentNeighbor.GetRotation());
                }
                manager.DestroyObject(currentNeighbor.GetID(), GetID());
            }
        }

        UpdateSubscription();
    }

    private void UpdateSubscription()
    {
        // With no view attached, none of the boxed values are refreshed. The keys must match the
        // constants MinerUI and MinerViewer read.
        if(subscription != null)
        {
            animating.value = currentNeighbor != null;
            remaining.value = resourcesRemaining;
            rate.value = ProductionRate();
            // -1 signals "no neighbour" to the UI.
            neighborItem.value = currentNeighbor == null ? -1 : currentNeighbor.GetProperty<Resource>().miningItem.type;
            subscription.SetKey("m_prod", rate);
            subscription.SetKey("m_rem", remaining);
            subscription.SetKey("m_rez", neighborItem);
            subscription.SetKey("manim", animating);
            subscription.SetKey("m_start", startTime);
        }
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        // The crate inventory gets the same subscription so the UI can read its stacks.
        crateInv.SetSubscription(subscription);
        UpdateSubscription();
    }

    public override void ClearSubscription()
    {
        base.ClearSubscription();
        crateInv.ClearSubscription();
    }
}
