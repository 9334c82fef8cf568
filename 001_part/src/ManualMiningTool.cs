using System.Collections.Generic;
using static Unity.Mathematics.math;
using math = Unity.Mathematics.math;
using UnityEngine;

/// <summary>
/// Hand mining tool parameters
/// </summary>
public class ManualMiningToolParameters : ScriptableObject
{
    public float miningSpeedMultiplier;
    public float miningDistance;
}

/// <summary>
/// Hand tool object that can be triggered to mine resources in a range.
/// Having a freeobject route may not be best since this is intended to be ineractable
/// for multiple players at once.
/// </summary>
[DataDefinition(typeof(ManualMiningToolParameters))]
public class ManualMiningTool : FreeObject, IInteractable, IUpdateRequester
{
    ManualMiningToolParameters miningSettings;

    /// <summary>
    /// Toggled on via single trigger - no need for long presses
    /// </summary>
    bool isRunning;

    float miningStartTime;

    ulong previouslyMining;

    public ManualMiningTool(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
    }

    /// <summary>
    /// The tool is never saved and asks the manager for per-frame updates.
    /// </summary>
    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);

        doNotSave = true;

        miningSettings = item.buildParameters as ManualMiningToolParameters;

        manager.RequestUpdate(this);
    }

    /// <summary>
    /// Casts forward from the tool up to miningDistance each update.
    /// </summary>
    public void Update(float dt)
    {
        if (!isRunning)
            return;

        var result = manager.VirtualRaycast(GetPos(), GetRotation() * v3.forward, miningSettings.miningDistance, out WorldObject res);

        if (result)
        {
            // The mining timer restarts when the ray hits a different object.
            if(res.GetID() != previouslyMining)
            {
                miningStartTime = manager.time;
                previouslyMining = res.GetID();
            }

            var r = res.GetProperty<Resource>();
            if(r != null)
            {
                int miningInterval = r.miningInterval;

                // Elapsed time is measured in units of the resource's interval scaled by the
                // multiplier, e.g. 4 seconds with interval 2 and multiplier 1 gives 2.
                float lastMineTime = (manager.time - miningStartTime) / (miningInterval * miningSettings.miningSpeedMultiplier);
            }
        }
    }

    public void Interact(ulong byObject, PettingReader stream)
    {
        // Each interaction flips the running state; it does not need holding.
        isRunning = !isRunning;
    }
}
