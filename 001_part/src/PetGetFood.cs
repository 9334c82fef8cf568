/*
 * Lets a pet seek out and eat food it can sense. GetCurrentPriority picks the tastiest sensed
 * Edible and stores it in a field, and the priority it returns depends on whether the pet is
 * hungry; GetAction then walks to that food, eats it, adds to Hunger.eaten and destroys it. The
 * pet system calls GetCurrentPriority every three seconds, and GetAction relies on it having run
 * first to set tastiest.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PetGetFoodParameters : ScriptableObject
{
    [Tooltip("Multiplier for how enjoyable a particular piece of food is"), Range(1, 4)]
    public float foodComfortMultiplier;

    public float defaultFoodPriority = 1;
    public float hungryPriority = 8;
}

[DataDefinition(typeof(PetGetFoodParameters))]
public class PetGetFood : PetAction
{
    private PetGetFoodParameters parameters;
    private PetBrain pet;
    private Hunger hunger;
    private WorldObject tastiest;

    public PetGetFood(ScriptableObject parameters)
    {
        this.parameters = parameters as PetGetFoodParameters;
    }

    public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
    {
        this.pet = pet as PetBrain;
        hunger = pet.GetProperty<Hunger>();
    }

    public override void OnSave(Dictionary<string, object> save)
    {
    }

    public override float GetCurrentPriority()
    {
        // Caches the target for GetAction; with no food sensed, -100 keeps this action from being
        // chosen.
        tastiest = GetNearbyTastiest();
        if (tastiest == null)
            return -100;

        if (hunger == null)
            return parameters.defaultFoodPriority;

        // Below the hunger threshold food becomes urgent: hungryPriority (8 by default) instead of
        // defaultFoodPriority (1).
        if (hunger.eaten < hunger.parameters.hungerBehaviorThreshold)
            return parameters.hungryPriority;

        return parameters.defaultFoodPriority;
    }

    public override float GetCheckInterval()
    {
        return 3;
    }

    public override bool IsInterruptible()
    {
        return true;
    }

    private WorldObject GetNearbyTastiest()
    {
        WorldObject tastiest = null;
        float topTastiness = 0;
        WorldObject[] sensed = pet.GetSensed();
        for (int i = 0; i < sensed.Length; i++)
        {
            // A null entry ends the scan; later entries are not checked.
            if (sensed[i] == null)
                break;

            Edible edible = sensed[i].GetProperty<Edible>();
            // Food with tastiness 0 or less is never picked, and on a tie the first item sensed
            // wins.
            if (edible != null && edible.tastiness > topTastiness)
            {
                topTastiness = edible.tastiness;
                tastiest = sensed[i];
            }
        }
        return tastiest;
    }

    public override IEnumerator GetAction()
    {
        // Takes a local copy so a later priority check that reassigns tastiest cannot change the
        // food in the middle of this action.
        var tastiestFood = tastiest;
        if (tastiestFood == null)
        {
            yield break;
        }
        yield return pet.GotoObject(tastiestFood.GetID(), 10, 2, 0);

        if (tastiestFood.deleteFlag)
            yield break;

        if (!pet.ReachedDestination(tastiestFood.GetID(), 0))
            yield break;

        FreeObject f = tastiestFood as FreeObject;
        v3 pos;
        Edible e;

        // Food that is held or attached is detached and relaunched to ground height at its
        // position before eating.
        if (f.hasParent)
        {
            f.Deparent();
            pos = f.GetPos();
            f.SetNewLaunch(new v3(pos.x, TetraConstruct.HeightFuncSafe(pos), pos.z));
        }

        pet.QueueAnimation(PetViewer.AnimStates.Eating);
        yield return pet.WaitTime(3);

        // Checks again after the 3-second eating wait, since the food may have been removed
        // meanwhile.
        if (tastiestFood.deleteFlag)
            yield break;

        e = tastiestFood.GetProperty<Edible>();

        if (hunger != null)
        {
            // The multiplier is at least 1, e.g. hungerSatedPerEat 10, foodComfortMultiplier 2:
            // tastiness 0.3 gives max(1, 0.6) = 1 so 10, and tastiness 1.5 gives 3 so 30.
            hunger.eaten += hunger.parameters.hungerSatedPerEat * Mathf.Max(1, parameters.foodComfortMultiplier * e.tastiness);
        }
        pet.manager.DestroyObject(tastiestFood.GetID());
    }
}
