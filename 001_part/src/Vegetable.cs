/*
 * Simulates a growing plant. On build it schedules its next grow stage and requests ticks if a
 * next stage exists. Each tick after that time replaces this object with a new free object of the
 * next stage's type, at the same position and rotation. Watering once shortens the remaining wait
 * by waterTimeReduction. Remaining time and the watered flag are saved so growth resumes after
 * loading.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(VegetableParameters))]
public class Vegetable : FreeObject, ITickRequester
{
    float growTime;
    Item nextStage;
    bool harvestable;
    float waterTimeReduction;

    public const string StageKey = "Vs";
    const string offsetStr = "vegetable_offset";
    const string wateredStr = "watered";

    [Debug]
    [TimeStart]
    float nextGrowStage;
    [Debug]
    bool watered;

    public Vegetable(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
        var parameters = item.buildParameters as VegetableParameters;
        growTime = parameters.growTime;
        nextStage = parameters.nextStage;
        harvestable = parameters.harvestable;
        waterTimeReduction = parameters.waterTimeReduction;
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        //Vegetable specific save loading.
        if (data.ContainsKey(offsetStr))
            nextGrowStage = manager.time + (float)data[offsetStr];
        else
            nextGrowStage = manager.time + growTime + (float)manager.random.NextDouble() * growTime * 0.03f;

        if (data.ContainsKey(wateredStr))
            watered = (bool)data[wateredStr];
        else
            watered = false;
        // A final stage with no nextStage requests no tick here, so it is not replaced by this
        // code.
        if (nextStage != null)
            manager.RequestTick(this);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        // Stored as time remaining so the matching load in OnBuild can re-base it.
        data[offsetStr] = nextGrowStage - manager.time;
        data[wateredStr] = watered;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
    }

    public bool isWatered { get { return watered; } }

    public bool Harvestable()
    {
        return harvestable;
    }

    public void Water()
    {
        // The flag makes any later watering have no further effect on the schedule.
        if (!watered)
        {
            nextGrowStage -= waterTimeReduction;
            watered = true;
        }
    }

    public void Tick()
    {
        if (manager.time > nextGrowStage)
        {
            nextGrowStage = manager.time + growTime + (float)manager.random.NextDouble() * growTime * 0.03f;
            manager.DestroyObject(GetID());
            manager.AddNewFreeObject(nextStage.type, GetPos(), GetRotation());
        }
    }
}
