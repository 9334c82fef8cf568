/*
 * Makes a pet wander as an endless coroutine: it idles for a random wait, turns its stored wander
 * direction by a random angle, moves that way for a random time, and repeats. OnBuild must run
 * first, as it sets the pet and the starting direction that every later turn builds on.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class PetWanderingIdleParameters : ScriptableObject {
    /// <summary>
    /// How much time we spend walking when wandering
    /// </summary>
    [Tooltip("How much time we spend walking when wandering")]
    public float idleWanderTime;
    /// <summary>
    /// How much time we spend just sitting looking around when wandering
    /// </summary>
    [Tooltip("How much time we spend just sitting looking around when wandering")]
    public float idleWanderNextMoveTime;
}

[DataDefinition(typeof(PetWanderingIdleParameters))]
public class PetWanderingIdle : PetIdleAction
{
    private PetWanderingIdleParameters parameters;
    private PetBrain pet;
    private v3 currentWanderDirection;

    public PetWanderingIdle(ScriptableObject parameters) {
        this.parameters = parameters as PetWanderingIdleParameters;
    }

    public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
    {
        this.pet = pet as PetBrain;
        // Both components come from NextDouble and y is zero, so the starting direction is not
        // normalized; the turns below keep this length.
        currentWanderDirection = new v3((float)pet.manager.random.NextDouble(), 0 , (float) pet.manager.random.NextDouble());
    }

    public override void OnSave(Dictionary<string, object> save)
    {
        
    }

    public override IEnumerator GetAction()
    {
        //start out idle
        pet.QueueAnimation(PetViewer.AnimStates.Idle);
        //wait before we start wandering
        yield return pet.WaitTime(parameters.idleWanderNextMoveTime * pet.manager.NextFloat());
        while (true)
        {
            //wait before we wander again
            pet.QueueAnimation(PetViewer.AnimStates.Idle);
            // The wait is idleWanderNextMoveTime plus NextFloat times half of it; with 4 and 0.5
            // that is 4 + 4 * 0.5 * 0.5 = 5.
            yield return pet.WaitTime((parameters.idleWanderNextMoveTime + (pet.manager.NextFloat() * parameters.idleWanderNextMoveTime * .5f)));
            //random orbit
            float rotation = pet.manager.NextFloat() * Mathf.PI * .4f;
            currentWanderDirection = new v3(currentWanderDirection.x * Mathf.Cos(rotation) + currentWanderDirection.z * Mathf.Sin(rotation), 0 , currentWanderDirection.z * Mathf.Cos(rotation) - currentWanderDirection.x * Mathf.Sin(rotation));
            yield return pet.MoveForTime(currentWanderDirection, parameters.idleWanderTime + (parameters.idleWanderTime * pet.manager.NextFloat() * 0.5f));
        }
    }
}
