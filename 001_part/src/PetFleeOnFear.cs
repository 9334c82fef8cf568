/*
 * Makes a pet run away while its Fear value is above a threshold. Update pushes GetAction onto the
 * pet's action stack when fear is high and the current action can be interrupted and has a lower
 * priority. GetAction keeps running one-second moves away from the scariest object until fear
 * drops. GetResponse is a shorter, three-second flee away from a given position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PetFleeOnFearParameters : ScriptableObject
{
    [Tooltip("How much fear level a pet needs to trigger hiding")]
    public float fearTriggerLevel = 5;

    [Tooltip("How important fear is to this pet"), Range(0, 10)]
    public int fearPriority = 10;

    [Tooltip("How much faster do we run when afraid?"), Range(0.5f, 10f)]
    public float fearSpeedMultiplier = 2f;
}

[DataDefinition(typeof(PetFleeOnFearParameters))]
public class PetFleeOnFear : WorldObjectProperty, IUpdateRequester, IFearResponse
{
    private PetFleeOnFearParameters parameters;
    private PetBrain pet;
    private Fear fear;
    private v3 runDir;
    public PetFleeOnFear(ScriptableObject parameters)
    {
        this.parameters = parameters as PetFleeOnFearParameters;
    }

    public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
    {
        this.pet = pet as PetBrain;
        fear = pet.GetProperty<Fear>();
    }

    public override void OnSave(Dictionary<string, object> save)
    {
    }

    public IEnumerator GetAction()
    {
        // Fear is re-read each loop, so the flight ends within one move after fear falls to the
        // trigger level.
        while (fear.fear > parameters.fearTriggerLevel)
        {
            if (fear.scariest != null && !fear.scariest.destroyedOrDisconnected)
            {
                // If the scariest object is gone, runDir keeps its last value and the pet keeps
                // running the same way.
                v3 direction = pet.GetPos() - fear.scariest.GetPos();
                runDir = direction.normalized;
            }
            yield return pet.MoveForTime(runDir, 1, parameters.fearSpeedMultiplier);
        }
    }

    public float GetPriority()
    {
        return parameters.fearPriority;
    }

    public IEnumerator GetResponse(v3 pos)
    {
        runDir = (pet.GetPos() - pos).normalized;
        // The response flees from the given point for 3 instead of 1, at the same speed
        // multiplier.
        yield return pet.MoveForTime(runDir, 3, parameters.fearSpeedMultiplier);
    }

    public void Update(float dt)
    {
        if (fear.fear > parameters.fearTriggerLevel)
        {
            // The strict comparison means an action already running at fearPriority is not
            // replaced by another flee.
            if (pet.currentActionIsInterruptible && pet.currentActionPriority < parameters.fearPriority)
            {
                pet.AddAndClearStack(GetAction(), false, false, parameters.fearPriority, "PetFleeOnFear");
            }
        }
    }
}
