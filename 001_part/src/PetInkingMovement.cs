/*
 * Ground movement that also leaves ink items behind as the pet travels. Move adds the requested
 * step length and MoveTowards adds speedMultiplier * dt to a running total, and CheckInk spawns
 * one item for each full inkingInterval in it. The total is saved and restored under its own key,
 * so progress toward the next ink survives a save.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetInkingMovementParameters : PetGroundMovementParameters
{
    public Item inkingItem;
    public float inkingInterval;
    public float inkingArea;
}

[DataDefinition(typeof(PetInkingMovementParameters))]
public class PetInkingMovement : PetGroundMovement
{
    private PetInkingMovementParameters parameters;
    private const string inkingSumKey = "PetInkingMovementSum";
    private float inkingSum;

    public PetInkingMovement(ScriptableObject parameters) : base(parameters)
    {
        this.parameters = parameters as PetInkingMovementParameters;
    }

    public override void OnBuild(Dictionary<string, object> dict, WorldObject pet)
    {
        base.OnBuild(dict, pet);
        // With no saved key the total starts at zero.
        if (dict.ContainsKey(inkingSumKey))
            inkingSum = (float)dict[inkingSumKey];
    }

    public override void OnSave(Dictionary<string, object> dict)
    {
        dict[inkingSumKey] = inkingSum;
    }

    public override void Move(v3 pos)
    {
        v3 oldPos = pet.GetPos();
        // Measured from the requested target before collision, not from where the pet ends up.
        float distance = (pos - oldPos).magnitude;
        inkingSum += distance;
        base.Move(pos);
        CheckInk();
    }

    public override void MoveTowards(v3 direction, float speedMultiplier)
    {
        base.MoveTowards(direction, speedMultiplier);
        // Adds time scaled by the multiplier, without moveSpeed, unlike the distance added in
        // Move.
        inkingSum += speedMultiplier * pet.dt;
        CheckInk();
    }

    private void CheckInk()
    {
        // Any leftover carries over, e.g. interval 2 and total 5.3 give two items and 1.3 left;
        // inkingInterval must be positive for this loop to end.
        while (inkingSum >= parameters.inkingInterval)
        {
            inkingSum -= parameters.inkingInterval;
            float angle = pet.manager.NextFloat() * Mathf.PI * 2;
            v3 dir = pet.manager.NextFloat() * new v3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
            dir = pet.GetPos() + dir * parameters.inkingArea;
            NoiseSample sample = TetraConstruct.HeightFuncSafeFull(dir);
            dir.y = sample.value;


            v3 newUp = v3.cross(new v3(1, sample.derivative.x, 0), new v3(0, -sample.derivative.y, -1));

            Quaternion newRot = Quaternion.FromToRotation(v3.up, newUp) * (Quaternion)quat.AngleAxis((float)(pet.manager.random.NextDouble() * Mathf.PI * 2), v3.up);

            pet.manager.AddNewFreeObject(parameters.inkingItem.type, dir, new quat(newRot)).SetStartingPos(pet.GetPos() + v3.up * 0.5f);
        }
    }
}
