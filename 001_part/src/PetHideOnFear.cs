/*
 * Makes a pet freeze in place while its Fear value is above a threshold. Update pushes GetAction
 * onto the action stack when fear is high and the current action can be interrupted and has a
 * lower priority; GetAction plays the afraid animation and waits until fear drops. GetResponse
 * just waits three seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PetHideOnFearParameters : ScriptableObject
{
    [Tooltip("How much fear level a pet needs to trigger hiding")]
    public float fearTriggerLevel = 5;

    [Tooltip("How important fear is to this pet"), Range(0, 10)]
    public int fearPriority = 10;
}

[DataDefinition(typeof(PetHideOnFearParameters))]
public class PetHideOnFear : WorldObjectProperty, IUpdateRequester, IFearResponse
{
    private PetHideOnFearParameters parameters;
    private PetBrain pet;
    private Fear fear;

    public PetHideOnFear(ScriptableObject parameters)
    {
        this.parameters = parameters as PetHideOnFearParameters;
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
        //do the afraid animation
        pet.QueueAnimation(PetViewer.AnimStates.Afraid);
        // Yields one frame at a time, keeping this action on the stack until fear falls to the
        // trigger level.
        while (fear.fear > parameters.fearTriggerLevel)
        {
            yield return null;
        }
    }

    public float GetPriority()
    {
        return parameters.fearPriority;
    }

    public IEnumerator GetResponse(v3 pos)
    {
        // Response to a fear source at pos: a fixed 3-second wait, with pos unused.
        yield return pet.WaitTime(3);
    }

    public void Update(float dt)
    {
        if (fear.fear > parameters.fearTriggerLevel)
        {
            // The strict comparison means an action already running at fearPriority is not
            // replaced each frame.
            if (pet.currentActionIsInterruptible && pet.currentActionPriority < parameters.fearPriority)
            {
                pet.AddAndClearStack(GetAction(), false, false, parameters.fearPriority, "PetHideOnFear");
            }
        }
    }
}
