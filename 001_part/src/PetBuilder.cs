/*
 * A factory that turns its finished output into pets, but only while fewer than
 * petNoBuildThreshold pets are nearby. After the base factory step in each Process, it recounts
 * nearby BasicPet and PetBrain objects once per check interval at most. It then pops output items
 * one at a time and spawns each at the rotated exit offset, hungry and briefly stunned. The count
 * rises with each spawn, so one pass cannot exceed the threshold, and a blocked flag goes to
 * viewers through the subscription.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetBuilderParameters : FactoryParameters
{
    public v3 exitOffset;
    public v3 exitVector;

    public float petNoBuildDistance;
    public float petNoBuildCheckInterval;
    public int petNoBuildThreshold;
}

[DataDefinition(typeof(PetBuilderParameters))]
public class PetBuilder : ItemFactory
{
    private v3 exitOffset;
    private v3 exitVector;

    private float petNoBuildDistance, petNoBuildInterval;
    private int petNoBuildThreshold;
    private float lastDistanceCheck;
    /// <summary>
    /// Starting at 100 keeps building blocked until the first distance check, for any threshold up
    /// to 100.
    /// </summary>
    private int lastNearby = 100;
    public PetBuilder(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType) {}

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        PetBuilderParameters parameters = item.buildParameters as PetBuilderParameters;
        exitOffset = parameters.exitOffset;
        exitVector = parameters.exitVector;

        petNoBuildDistance = parameters.petNoBuildDistance;
        petNoBuildInterval = parameters.petNoBuildCheckInterval;
        petNoBuildThreshold = parameters.petNoBuildThreshold;
    }

    public override void Process()
    {
        base.Process();
        if(inputOutput != null && inputOutput.outputs != null)
        {
            for (var i = 0; i < inputOutput.outputs.Count; i++)
            {
                var stack = inputOutput.outputs[i];
                float time = manager.time;
                // One nearby count is shared by all output stacks in this pass.
                if (time - lastDistanceCheck > petNoBuildInterval)
                {
                    {
                        // The next check waits petNoBuildInterval plus the NextFloat() offset
                        // taken from the world manager's random source.
                        lastDistanceCheck = time + manager.NextFloat();
                        lastNearby = manager.GetNearbyObjects(GetPos(), petNoBuildDistance, o => o is BasicPet || o is PetBrain).Count;
                    }
                }
                // For example, a threshold of 10 with 7 pets nearby builds at most 3 items from
                // the stack before the loop stops.
                while (lastNearby < petNoBuildThreshold && stack.Count() > 0)
                {
                    var itemToBuild = stack.Pop(1);

                    //make the new pets facing the outgoing direction of the builder
                    var buildData = new Dictionary<string, object>();
                    // The builder's rotation applied to exitVector, stored under "pet_vector" for
                    // the new object's build.
                    buildData["pet_vector"] = GetRotation() * exitVector;

                    // Spawned at the builder's origin first; SetStartingPos then moves a BasicPet
                    // or PetBrain to the rotated exitOffset.
                    var build = manager.AddNewFreeObject(itemToBuild.item.type, GetPos(), quat.identity, buildData);
                    if(build as BasicPet != null)
                    {
                        (build as BasicPet).SetStartingPos(GetPos() + GetRotation() * exitOffset);
                        var basicPet = build as BasicPet;
                        basicPet.SetHungry();
                        basicPet.SetStunned(1.4f);
                    }
                    if (build as PetBrain != null)
                    {
                        (build as PetBrain).SetStartingPos(GetPos() + GetRotation() * exitOffset);
                        (build as PetBrain).AddAndClearStack((build as PetBrain).WaitTime(3), false, priority:12, interruptible:false, actionName:"Stunned");
                        var hung = build.GetProperty<Hunger>();
                        if(hung != null)
                        {
                            hung.SetHungry();
                        }
                    }
                    lastNearby++;
                }
                // 1 once the nearby count has reached the threshold, otherwise 0.
                byte flags = (lastNearby >= petNoBuildThreshold) ? (byte)1 : (byte)0;
                subscription?.SetKey("Factory_AdditionalFlags", flags);
            }
        }
        
    }
}
