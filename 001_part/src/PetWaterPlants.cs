/*
 * Lets a pet water nearby unwatered vegetables and tracks a watering happiness value that rises
 * with each watering and decays over time. GetCurrentPriority scans the sensed objects and stores
 * the chosen vegetable's ID in currentVegetable, which GetAction then walks to and waters, so the
 * priority check must run before the action. Update decays the value, and OnBuild and OnSave carry
 * it across saves under one key.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class PetWaterPlantsParameters : ScriptableObject
{
    [Header("Happiness parameters")]
    public int numberOfWateringsForMaxHappiness;
    public float wateringHappinessReductionPerMinute;
    [Tooltip("How important is plant watering to this pet")]
    public float wateringPriority = 6;
    [Tooltip("How often do we look for new plants?")]
    public float plantCheckInterval = 10;
    [Tooltip("How much time are we idle during/after watering?")]
    public float waitAfterWateringIdle = 3;
}

[DataDefinition(typeof(PetWaterPlantsParameters))]
public class PetWaterPlants : PetAction, IHappinessCategory, IUpdateRequester
{
    private PetWaterPlantsParameters parameters;
    private PetBrain pet;
    private float nextPlantCheck;
    private ulong currentVegetable;
    [Debug]
    private float currentWateringHappiness;

    private string wateringHappinessString = "wateringHappiness";

    public PetWaterPlants(ScriptableObject parameters)
    {
        this.parameters = parameters as PetWaterPlantsParameters;
    }

    public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
    {
        this.pet = pet as PetBrain;
        this.currentWateringHappiness = WorldObject.sGetDataOrDefault<float>(save, wateringHappinessString, 0);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        data[wateringHappinessString] = currentWateringHappiness;
    }

    public float CurrentHappinessPercentage()
    {
        // Ratio of waterings to the configured maximum, clamped to 0–1; with 2 waterings and a
        // maximum of 4 it is 0.5.
        return Mathf.Clamp01(currentWateringHappiness / parameters.numberOfWateringsForMaxHappiness);
    }

    /// <summary>
    /// 0.01666 is about 1/60, turning the per-minute rate into a per-dt amount; with a rate of 3
    /// and dt of 1 the value falls by about 0.05, and it is kept from going below zero.
    /// </summary>
    public void Update(float dt)
    {
        //shrink this property's relevance if we have been watered
        currentWateringHappiness -= parameters.wateringHappinessReductionPerMinute * 0.01666f * dt;
        currentWateringHappiness = Mathf.Max(currentWateringHappiness, 0);
    }

    public override float GetCurrentPriority()
    {
        WorldObject[] sensedObjects = pet.GetSensed();

        v3 myPos = pet.GetPos();
        WorldObject closestFaceableObject = null;
        float closestObjectDist = float.PositiveInfinity;
        //loop over sensed stuff, find an unwatered plant to wander over to
        for (int i = 0; i < sensedObjects.Length; i++)
        {
            if (sensedObjects[i] != null && !sensedObjects[i].deleteFlag)
            {
                //check if we're a vegetable
                Vegetable vegetable = sensedObjects[i] as Vegetable;
                // The loop stops at the first live, unwatered vegetable in array order;
                // closestObjectDist is still infinity then, so the distance check does not reject
                // it and no later vegetable is compared.
                if (vegetable != null && !vegetable.isWatered)
                {
                    float distance = (sensedObjects[i].GetPos() - myPos).sqrMagnitude;
                    //don't bother if it's very far
                    if (distance >= closestObjectDist) break;
                    closestObjectDist = distance;
                    closestFaceableObject = sensedObjects[i];
                    break;
                }
            }
        }

        //if we found a valid vegetable
        if (closestFaceableObject != null)
        {
            currentVegetable = closestFaceableObject.GetID();

            return parameters.wateringPriority;
        }

        // Returned when no vegetable qualifies, leaving currentVegetable as it was.
        return -1;
    }

    public override float GetCheckInterval()
    {
        return parameters.plantCheckInterval;
    }

    public override bool IsInterruptible()
    {
        return true;
    }

    public override IEnumerator GetAction()
    {
        //attempt navigation
        yield return pet.GotoObject(currentVegetable, 10f, movementSpeedMultiplier: 1f);
        // Watering happens only if the pet reached the vegetable; the happiness gain is counted
        // before the wait and capped at numberOfWateringsForMaxHappiness, and Water is called only
        // after the wait.
        if(pet.ReachedDestination(currentVegetable))
        {
            Vegetable vegetable = pet.manager.GetWorldObject(currentVegetable) as Vegetable;

            pet.QueueAnimation(PetViewer.AnimStates.Watering);
            currentWateringHappiness++;
            currentWateringHappiness = Mathf.Clamp(currentWateringHappiness, 0, parameters.numberOfWateringsForMaxHappiness);
            yield return pet.WaitTime(parameters.waitAfterWateringIdle + (parameters.waitAfterWateringIdle * pet.manager.NextFloat() * .1f));
            vegetable.Water();
        }
    }
}
