/*
 * Base for scored pet actions. PetBrain re-scores each one after its GetCheckInterval, lets scores
 * of 1 or more compete, and runs the winner's GetAction coroutine.
 */
using System.Collections;
using ProtoBuf;

public abstract class PetAction : WorldObjectProperty
{
    public abstract float GetCheckInterval();

    public abstract float GetCurrentPriority();
    public abstract bool IsInterruptible();
    public abstract IEnumerator GetAction();
}
