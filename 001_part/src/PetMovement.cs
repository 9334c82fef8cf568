/*
 * Abstract movement contract for pets: move to a target, move along a direction, face a direction.
 */
using UnityEngine;

public abstract class PetMovement : WorldObjectProperty
{
    public abstract void Move(v3 target);
    public abstract void MoveTowards(v3 direction, float speedMultiplier);
    public abstract void SetRotFacing(v3 dir);
}
