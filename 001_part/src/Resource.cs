/*
 * World object property for a resource that can be mined, set up from a ResourceParameters asset.
 * OnBuild restores the remaining amount from saved data, or rolls a new amount between the
 * configured bounds. OnSave writes the amount back under the same key.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

[DataDefinition(typeof(ResourceParameters))]
public class Resource : WorldObjectProperty
{
    public Item miningItem;
    public Item leaveOnDestroy;
    public int miningInterval;
    public int currentResources;
    /// <summary>
    /// These bounds for the starting amount are read only when the saved data has no amount.
    /// </summary>
    private int countLow, countHigh;

    const string resourceAmount = "resource_amount";
    
    public Resource(ScriptableObject parameters)
    {
        // The cast throws if the asset is not a ResourceParameters.
        ResourceParameters param = (ResourceParameters) parameters;

        this.miningItem = param.item;

        this.miningInterval = param.miningInterval;

        this.countLow = param.countLow;
        this.countHigh = param.countHigh;

        this.leaveOnDestroy = param.leaveOnDestroy;
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        if (data.ContainsKey(resourceAmount))
        {
            currentResources = (int) data[resourceAmount];
        }
        else
        {
            currentResources = ThreadSafeRandom.Range(countLow, countHigh);
        }
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        data[resourceAmount] = currentResources;
    }
}
