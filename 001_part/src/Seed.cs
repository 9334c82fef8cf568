/*
 * A seed placed in the world that waits for a timed deadline, then either grows into its
 * manualBuildItem or disappears. OnBuild restores or rolls the outcome and the deadline, then
 * registers for ticks. OnSave stores the outcome and the elapsed time measured against the
 * deadline. Each Tick checks the deadline. Once it has passed, the grown object is spawned if
 * placement is valid, and the seed is destroyed in either case.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(SeedParameters))]
public class Seed : FreeObject, ITickRequester
{
    private readonly float plantingProbability;

    private readonly float plantingTime;

    private readonly float exclusionDistance;

    private readonly float deathTime;

    /// <summary>
    /// The manager time at which the seed resolves.
    /// </summary>
    [TimeStart] [Debug] private float liveOrDieTime;

    [Debug] private bool liveAtEnd;

    private const string deathStr = "seed_liveOrDie";
    private const string offsetStr = "seed_offset";

    private float nextGrowStage;
    
    public Seed(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
        SeedParameters param = item.buildParameters as SeedParameters;
        plantingTime = param.plantingTime;
        deathTime = param.deathTime;
        plantingProbability = param.plantingProbability;
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        
        if (data.ContainsKey(offsetStr) && data.ContainsKey(deathStr))
        {
            // The saved value is save time minus deadline, which is negative while the seed is
            // pending. Subtracting it from the current time rebuilds the deadline. Example: saved
            // -10 at time 100 gives a deadline of 110.
            liveOrDieTime = manager.time - (float) data[offsetStr];
            liveAtEnd = (bool) data[deathStr];
        }
        else
        {
            liveAtEnd = manager.random.NextDouble() < plantingProbability;

            float t = liveAtEnd ? plantingTime : deathTime;
            
            // Adds up to 3% random delay. Example: t = 100 gives a deadline between 100 and 103
            // seconds ahead.
            liveOrDieTime = manager.time + t + (float) manager.random.NextDouble() * t * 0.03f;
        }

        manager.RequestTick(this);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);

        data[deathStr] = liveAtEnd;
        data[offsetStr] = manager.time - liveOrDieTime;
    }

    public void Tick()
    {
        if (manager.time > liveOrDieTime)
        {
            if (liveAtEnd)
            {
                // The predicate matches world objects whose item type is the same as this seed's.
                if (manager.ValidPlacement(item.manualBuildItem, GetPos(), 0, true, delegate(WorldObject w)
                {
                    return w.item.type == item.type;
                }))
                {
                    manager.AddNewFreeObject(item.manualBuildItem.type, GetPos(), GetRotation());
                }
            }

            // Runs whether or not the seed grew, so a seed that has passed its deadline always
            // removes itself.
            manager.DestroyObject(GetID());
        }
    }
}
