/*
 * Makes a pet go and lick something it can sense that implements IInteractable. GetCurrentPriority
 * only checks whether such a target other than the last one licked exists; GetAction chooses the
 * target, walks to it and calls its Interact with the pet's own id and a null request. Remembering
 * lastLicked stops the pet from going back to the same target twice in a row.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PetGoLickSomeoneParameters : ScriptableObject
{
    [Range(0, 10), Tooltip("How important getting licking someone is")]
    public int lickingPriority;
}

[DataDefinition(typeof(PetGoLickSomeoneParameters))]
public class PetGoLickSomeone : PetAction
{
    private PetGoLickSomeoneParameters parameters;
    private PetBrain pet;
    private ulong lastLicked;

    public PetGoLickSomeone(ScriptableObject parameters)
    {
        this.parameters = parameters as PetGoLickSomeoneParameters;
    }

    public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
    {
        this.pet = pet as PetBrain;
    }

    public override void OnSave(Dictionary<string, object> save)
    {
    }

    public override float GetCurrentPriority()
    {
        bool licking = false;

        WorldObject[] sensed = pet.GetSensed();
        for (int i = 0; i < sensed.Length; i++)
        {
            if (sensed[i] == null)
                continue;

            // The last licked object does not count, so a lone interactable gives priority -10
            // right after being licked.
            if (sensed[i].GetID() == lastLicked)
                continue;

            if (sensed[i] is IInteractable)
            {
                licking = true;
                break;
            }
        }

        return licking ? parameters.lickingPriority : -10;
    }

    public override float GetCheckInterval()
    {
        return 3;
    }

    public override bool IsInterruptible()
    {
        return true;
    }

    public override IEnumerator GetAction()
    {
        yield return null;
        WorldObject closestObj = null;
        IInteractable closest = null;

        v3 pos = pet.GetPos();
        WorldObject[] sensed = pet.GetSensed();
        float closestDistance = float.MaxValue;
        float closestPriority = 0;
        for (int i = 0; i < sensed.Length; i++)
        {
            // Unlike the priority check above, selection stops at the first null entry.
            if (sensed[i] == null)
                break;
            if (sensed[i].GetID() == lastLicked)
                continue;

            IInteractable interactable = sensed[i] as IInteractable;
            if (interactable == null)
                continue;

            // Other pets rank above any other interactable, whatever the distance.
            float priority = (sensed[i] is PetBrain) ? 1 : 0;

            if (closestPriority > priority)
                continue;

            float distance = (sensed[i].GetPos() - pos).flatSqrMagnitude;
            // Among equal rank the nearest by flat squared distance wins; e.g. a player at 4 and a
            // pet at 25 gives the pet, two players at 4 and 9 give the first.
            if (priority > closestPriority || distance < closestDistance)
            {
                closestDistance = distance;
                closestObj = sensed[i];
                closest = interactable;
                closestPriority = priority;
            }
        }

        if (closest != null)
        {
            // Set before walking, so the same target is skipped next time even if it is never
            // reached.
            lastLicked = closestObj.GetID();
            yield return pet.GotoObject(closestObj.GetID(), 10, 1.4f, 0.3f);
            if (pet.ReachedDestination(closestObj.GetID(), 0.4f))
            {
                pet.QueueAnimation(PetViewer.AnimStates.Licking);
                // Interact runs only if the pet got within 0.4 of the target.
                closest.Interact(pet.GetID(), null);
                yield return pet.WaitTime(4.6f);
            }
        }
    }
}
