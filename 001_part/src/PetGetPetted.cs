/*
 * Handles petting of a pet and makes it a happiness source. Interact is where a player, or another
 * pet licking it, pets this pet: it checks the player's upgrade and a cooldown, records the time
 * in lastPet, plays the animation and, if the pet is happy enough, makes it follow and stop
 * fearing the interactor. CurrentHappinessPercentage turns the time since lastPet into a 0 to 1
 * score. GetCurrentPriority and GetAction separately steer the pet toward the first sensed object
 * with MightPetProperty.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PetGetPettedParameters : ScriptableObject
{
    [Tooltip("How important getting petted is"), Range(0, 10)]
    public int pettingPriority;

    public float pettingInterval = 1;
    public float pettedHappinessCutoff = 0.7f;
    public int followingPriority = 9;
    public float timeToZeroComfortMinutes = 2f;
}

[DataDefinition(typeof(PetGetPettedParameters))]
public class PetGetPetted : PetAction, IInteractable, IHappinessCategory
{
    private PetGetPettedParameters parameters;
    private PetBrain pet;
    private Happiness happiness;
    [Debug]
    private MBox<float> _lastPet;
    public float lastPet
    {
        get
        {
            return _lastPet.value;
        }
        // Gives the box itself to the current view subscription under the viewer key, then writes
        // the new time into it.
        set
        {
            ViewSubscription s = pet.GetCurrentSubscription();
            if (s != null)
            {
                s.SetKey("PetViewerLastPetted", _lastPet);
            }
            _lastPet.value = value;
        }
    }

    private WorldObject closestPetting;

    public PetGetPetted(ScriptableObject parameters)
    {
        this.parameters = parameters as PetGetPettedParameters;
    }

    public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
    {
        this.pet = pet as PetBrain;
        happiness = pet.GetProperty<Happiness>();
        // Starting far in the past lets the first pet pass the CanPet interval check at once and
        // gives a happiness score of 0 until then.
        _lastPet =  new MBox<float>(-10000);
    }

    public override void OnSave(Dictionary<string, object> save)
    {
    }

    public override float GetCurrentPriority()
    {
        WorldObject[] sensed = pet.GetSensed();
        closestPetting = null;
        for (int i = 0; i < sensed.Length; i++)
        {
            // The sensed array is read up to its first null, and the first match wins.
            if (sensed[i] == null)
                break;
            if (sensed[i].GetProperty<MightPetProperty>() != null)
            {
                closestPetting = sensed[i];
                break;
            }
        }

        return closestPetting == null ? 0 : parameters.pettingPriority;
    }

    public override float GetCheckInterval()
    {
        return 4;
    }

    public override bool IsInterruptible()
    {
        return true;
    }

    public override IEnumerator GetAction()
    {
        yield return null;
        if (closestPetting != null)
        {
            yield return pet.GotoObject(closestPetting.GetID(), 10, 1.4f, 3);
            pet.QueueAnimation(PetViewer.AnimStates.Petted);
            yield return pet.WaitTime(7);
        }
    }

    public float CurrentHappinessPercentage()
    {
        // 0.01666 turns seconds into minutes; e.g. with timeToZeroComfortMinutes 2 and cutoff 0.7,
        // 72 s gives 1.2 min, (1 - 0.6) / 0.7 = 0.57; 30 s gives 0.75 / 0.7, clamped to 1.
        float timePassed = (pet.manager.time - lastPet) * 0.01666f;
        return Mathf.Clamp01((1 - (timePassed / parameters.timeToZeroComfortMinutes)) / parameters.pettedHappinessCutoff);
    }

    public void Interact(ulong interactor, PettingReader request)
    {
        bool hasUpgrade = true;
        WorldObject w = pet.manager.GetWorldObject(interactor);
        Player p = w as Player;
        if (p != null)
        {
            //first pet achievement
            pet.manager.GetSave().SetKey("PetPetted", "1");

            // Only players need pettingUpgrade1; other interactors, such as a licking pet passing
            // its own id, skip this check.
            hasUpgrade = p.HasUpgrade(ItemDatabase.singleton.pettingUpgrade1);
        }

        if (!hasUpgrade)
            return;

        if (!CanPet())
            return;

        if (p != null)
        {
            p.QueueEmote(Player.Emote.Pet);
        }

        lastPet = pet.manager.time;
        pet.QueueAnimation(PetViewer.AnimStates.Petted);
        pet.SetToggle(PetViewer.ViewToggles.Petted, true);

        if (happiness.aboveBehaviorThreshold)
        {
            pet.AddAndClearStack(pet.Follow(interactor), false, true, parameters.followingPriority, "Following");
            Fear fear = pet.GetProperty<Fear>();
            if (fear != null)
            {
                fear.SetFearIgnoring(w);
            }
        }
    }

    private bool CanPet()
    {
        // Petting needs an interruptible current action and more than pettingInterval seconds
        // since the last pet.
        return pet.currentActionIsInterruptible && lastPet + parameters.pettingInterval < pet.manager.time;
    }
}
