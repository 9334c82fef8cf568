/*
 * Pet sense that looks for objects ahead of its owner. Every 0.5 to 0.6 time units, Update samples
 * the owner's position and facing. It asks the manager for nearby objects within distance that
 * pass Sense, filling a 30-slot buffer. FillIntoArray copies the buffer, up to its first null,
 * into a shared array. OnBuild must run before Update, since it sets the owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(ViewSenseParameters))]
public class ViewSense : PetSense, IUpdateRequester
{
    float distance;
    Func<WorldObject, bool> senseFunc;

    WorldObject ourObject;
    v3 sensePos;
    v3 forward;
    WorldObject[] seen;

    float nextCheck;

    public ViewSense(ScriptableObject parameters)
    {
        var p = parameters as ViewSenseParameters;
        distance = p.distance;
        senseFunc = Sense;
        seen = new WorldObject[ArraySize()];
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        //None
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        ourObject = world;
        nextCheck = ourObject.manager.time + 0.5f + ourObject.manager.NextFloat() * 0.1f;
    }

    bool Sense(WorldObject wo)
    {
        // A positive dot product means the object lies in the half-space ahead. Objects beside or
        // behind, and the owner itself, are excluded, with no cone angle.
        return wo != ourObject && v3.dot((wo.GetPos() - sensePos), forward) > 0;
    }

    public void Update(float dt)
    {
        if (ourObject.manager.time > nextCheck)
        {
            nextCheck = ourObject.manager.time + 0.5f + ourObject.manager.NextFloat() * 0.1f;
            sensePos = ourObject.GetPos();
            forward = ourObject.GetRotation() * v3.forward;
            sensePos = ourObject.GetPos();
            ourObject.manager.GetNearbyObjects(sensePos, distance, senseFunc, seen);
        }
    }

    public override int ArraySize()
    {
        return 30;
    }

    public override int FillIntoArray(WorldObject[] sensed, int startingIndex)
    {
        int i = 0;
        for (i = 0; i < seen.Length; i++)
        {
            if (seen[i] == null)
                break;
            sensed[i + startingIndex] = seen[i];
        }
        // Returns the next free index; e.g. 4 seen objects from start 10 returns 14.
        return i + startingIndex;
    }
}
