/*
 * Sends a pet into a nearby object that has a HypnosisBeam, or into a given one when forced.
 * Update checks the pet's current action, its priority and its happiness, looks at most once per
 * second, and pushes the GetAction coroutine onto the pet's action stack. GetAction walks to the
 * target, runs BeamMeUp to float the pet up to the beam's offset point, and then, if the target
 * can accept the pet's inventory item, passes the pet and target id to the manager's
 * DestroyFreeObject. currentElevator carries the chosen target from Update or ForceGoIntoElevator
 * into GetAction.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PetElevatorLiftParameters : ScriptableObject
{
    [Tooltip("How important going into an elevator is"), Range(0, 10)]
    public int elevatorImportance;
}

[DataDefinition(typeof(PetElevatorLiftParameters))]
public class PetElevatorLift : WorldObjectProperty, IUpdateRequester
{
    private PetElevatorLiftParameters parameters;
    private PetBrain pet;
    private Happiness happiness;
    private ulong currentElevator;
    private v3 spinDir;
    private float lastCheck = 0;

    public PetElevatorLift(ScriptableObject parameters)
    {
        this.parameters = parameters as PetElevatorLiftParameters;
    }

    public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
    {
        this.pet = pet as PetBrain;
        happiness = pet.GetProperty<Happiness>();
    }

    public override void OnSave(Dictionary<string, object> save)
    {
    }

    /// <summary>
    /// Skips every check in Update and replaces the pet's action stack with the elevator action for
    /// the given id.
    /// </summary>
    public void ForceGoIntoElevator(ulong currentElevator)
    {
        this.currentElevator = currentElevator;
        pet.AddAndClearStack(GetAction(), false, true, parameters.elevatorImportance, "IntoElevator");
    }

    public void Update(float dt)
    {
        //pet isn't doing anything so lets go elevator
        if (!pet.currentActionIsInterruptible) return;
        // Actions with a higher priority than elevatorImportance are never interrupted by this
        // one.
        if (pet.currentActionPriority > parameters.elevatorImportance) return;
        if (!happiness.aboveBehaviorThreshold) return;

        // lastCheck throttles the sensed-object scan to about once per second of manager time.
        if (lastCheck + 1 < pet.manager.time)
        {
            lastCheck = pet.manager.time;

            WorldObject elevator = null;
            float currentDistance = float.PositiveInfinity;

            v3 pos = pet.GetPos();

            WorldObject[] sensed = pet.GetSensed();
            for (int i = 0; i < sensed.Length; i++)
            {
                if (sensed[i] == null || sensed[i].deleteFlag)
                    continue;

                // Only objects with a HypnosisBeam count as elevators.
                if (sensed[i].GetProperty<HypnosisBeam>() == null)
                    continue;

                float distance = (sensed[i].GetPos() - pos).sqrMagnitude;
                if (distance >= currentDistance)
                    break;

                currentDistance = distance;
                elevator = sensed[i];
                break; //the closest elevator is always the first elevator
            }

            if (elevator != null)
            {
                currentElevator = elevator.GetID();
                // Pushing lastCheck 20 seconds ahead means the next scan waits until lastCheck + 1
                // < time, i.e. about 21 seconds after this one.
                lastCheck = pet.manager.time + 20f; //wait awhile to check again

                pet.AddAndClearStack(GetAction(), false, true, parameters.elevatorImportance, "IntoElevator");
            }
        }
    }

    public IEnumerator GetAction()
    {
        //go to the elevator
        yield return pet.GotoObject(currentElevator, 10, 1.5f, 1, false);

        // Gives up without beaming if the walk ended away from the target.
        if (!pet.ReachedDestination(currentElevator, 1, false))
            yield break;

        WorldObject elevatorObject = pet.manager.GetWorldObject(currentElevator);
        if (elevatorObject != null && !elevatorObject.destroyedOrDisconnected)
        {
            HypnosisBeam h = elevatorObject.GetProperty<HypnosisBeam>();

            if (h != null)
            {
                yield return BeamMeUp(currentElevator, h.offset, 2, 2.5f);

                if (elevatorObject != null && !elevatorObject.destroyedOrDisconnected)
                {
                    FreeMovementNode node = elevatorObject as FreeMovementNode;
                    // The pet goes into the node only if it can take one of the pet's inventory
                    // item.
                    if (node != null && node.CanPushItem(pet.item.inventoryItem, 1, true))
                    {
                        pet.manager.DestroyFreeObject(pet, currentElevator, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Coroutine that floats the pet toward the beam point, spinning it, until it reaches that
    /// height or the elevator disappears; it turns on ground-movement floating and a sound override
    /// for the ride.
    /// </summary>
    private IEnumerator BeamMeUp(ulong id, v3 offset, float speed, float rotation)
    {
        PetGroundMovement movement = pet.GetProperty<PetGroundMovement>();

        if (movement != null)
        {
            movement.floating = true;
        }

        WorldObject elevatorObject = pet.manager.GetWorldObject(id);
        pet.QueueAnimation(PetViewer.AnimStates.Moving);
        pet.SetClientMoveSpeed(1);

        HypnosisBeam z = elevatorObject.GetProperty<HypnosisBeam>();
        if (z != null && z.parameters != null && z.parameters.beamUpSound != null)
        {
            pet.SetSoundOverride(z.parameters.beamUpSound.id);
        }

        // Random spin axis per ride, drawn from the manager's random source.
        spinDir = new v3(pet.manager.NextFloat(), pet.manager.NextFloat(), pet.manager.NextFloat());
        while (true)
        {
            v3 pos = pet.GetPos();

            if (elevatorObject == null || elevatorObject.destroyedOrDisconnected)
            {
                if (movement != null)
                {
                    movement.floating = false;
                }
                break;
            }

            // The target is the beam offset rotated by the elevator's rotation, and the ride ends
            // once the pet is less than 0.1 below that point's height or above it.
            v3 elevatorPos = elevatorObject.GetPos() + elevatorObject.GetRotation() * offset;

            //reached destination
            if (elevatorPos.y - pos.y < 0.1f)
            {
                break;
            }

            // Each frame the movement target moves at most dt * speed toward the beam point.
            pet.movementTarget = v3.MoveTowards(pos, elevatorPos, pet.dt * speed);
            pet.SetRot(pet.GetRotation() * quat.AngleAxis(pet.dt * rotation, spinDir));

            yield return null;
        }

        // Clears the beam-up sound override after the loop ends either way.
        pet.SetSoundOverride(-1);
        yield return null;
    }
}
