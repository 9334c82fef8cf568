/*
 * Ground movement for pets: Move moves the pet toward a target through the collision utility,
 * while MoveTowards only pushes the pet's movementTarget along a direction and snaps it to terrain
 * height. SetRotFacing turns the pet to face a direction and tilts it to match the terrain slope.
 * The floating flag is passed through to the movement utility so other code can take the pet off
 * the ground.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetGroundMovementParameters : ScriptableObject
{
    public float moveSpeed;
}

[DataDefinition(typeof(PetGroundMovementParameters))]
public class PetGroundMovement : PetMovement
{
    private GroundBasedMovementUtility movementUtil;
    protected PetBrain pet;
    private PetGroundMovementParameters parameters;
    private bool _floating;

    public PetGroundMovement(ScriptableObject parameters)
    {
        this.parameters = parameters as PetGroundMovementParameters;
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject pet)
    {
        this.pet = pet as PetBrain;
        movementUtil = new GroundBasedMovementUtility(pet.manager, pet);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
    }

    public bool floating
    {
        get
        {
            return _floating;
        }
        set
        {
            _floating = value;
            // The utility keeps its own copy of the flag, so it must be set through this property
            // to take effect.
            movementUtil.floating = _floating;
        }
    }

    public override void Move(v3 target)
    {
        v3 newPos = movementUtil.CollisionMove(pet.GetPos(), target, pet.dt);
        pet.SetPos(newPos);
    }

    public override void MoveTowards(v3 direction, float speedMultiplier)
    {
        // Moves the target point, not the pet; the distance per call is moveSpeed *
        // speedMultiplier * dt.
        v3 target = pet.movementTarget + direction * parameters.moveSpeed * speedMultiplier * pet.dt;
        target.y = TetraConstruct.HeightFuncSafe(target);
        pet.movementTarget = target;

        if (direction.sqrMagnitude > 0)
        {
            SetRotFacing(direction);
        }
        else
        {
            // With a zero direction the pet faces world forward.
            SetRotFacing(v3.forward);
        }
    }

    public override void SetRotFacing(v3 dir)
    {
        quat y = quat.AngleAxis(Mathf.Atan2(dir.x, dir.z), Vector3.up);

        NoiseSample sample = TetraConstruct.HeightFuncSafeFull(pet.GetPos());
        v3 deriv1 = sample.derivative;
        // With derivative components a and b this cross product is (-a, 1, -b), the upward normal
        // of the terrain; flat ground (0, 0) gives straight up and no tilt, which is then combined
        // with the heading yaw.
        v3 newUp =
                v3.cross(new v3(1, deriv1.x, 0), new v3(0,-deriv1.y, -1));

        Quaternion newRot = Quaternion.FromToRotation(Vector3.up, newUp);
        quat x = new quat(newRot);

        pet.SetRot(x * y);
    }
}
