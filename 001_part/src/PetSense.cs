using Unity.Entities;
using UnityEngine;

/// <summary>
/// Get a list of sensed things
/// </summary>
public abstract class PetSense : WorldObjectProperty
{
    /// <summary>
    /// Upper bound on how many objects FillIntoArray may write, used to size the shared array.
    /// </summary>
    public abstract int ArraySize();
    /// <summary>
    /// Writes sensed objects from startingIndex onward and returns a count, so several senses can
    /// fill one array in turn.
    /// </summary>
    public abstract int FillIntoArray(WorldObject[] array, int startingIndex);
}
