/*
 * World object property that destroys its object at a random time after it is built. The lifetime
 * is drawn from a Gaussian set by DestroyAfterTimeParameters, and the time is checked on every
 * manager tick.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public class DestroyAfterTimeParameters : ScriptableObject
{
    public float averageDestroyTime;
    public float standardDeviation;
}

[DataDefinition(typeof(DestroyAfterTimeParameters))]
public class DestroyAfterTimeProperty : WorldObjectProperty, ITickRequester
{
    private readonly DestroyAfterTimeParameters parameters;
    private float destroyTime;
    private WorldObject ourObject;
    
    public DestroyAfterTimeProperty(ScriptableObject parameters)
    {
        this.parameters = (DestroyAfterTimeParameters)parameters;
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        // Seeding from the object ID gives the same lifetime every time an object with that ID is
        // built.
        Unity.Mathematics.Random rand = new Unity.Mathematics.Random();
        rand.InitState((uint)world.GetID());
        ourObject = world;

        // A sample at or below zero puts destroyTime at or before now, so the object goes on the
        // first tick where manager time has passed it.
        destroyTime = world.manager.time + MathHelper.NextGaussian(rand, parameters.averageDestroyTime, parameters.standardDeviation);
        ourObject.manager.RequestTick(this);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
    }

    public override void OnDestroy(bool cull, WorldObject world, ulong byObject)
    {
        ourObject.manager.UnrequestTick(this);
    }

    public void Tick()
    {
        if (ourObject.manager.time > destroyTime)
        {
            ourObject.manager.DestroyObject(ourObject.GetID(), 0);
        }
    }
}
