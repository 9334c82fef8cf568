using UnityEngine;

/// <summary>
/// Build data for a crate. numStacks and stackSize size its CrateInventory. A chain of crates joined
/// by pipes either uses the standard box of each tier (useDefaultBoxesForChain) or more of this
/// crate, and chainPlacementMultiplier scales how far apart the chained crates may be placed.
/// </summary>
public class CrateParameters : ScriptableObject
{
    public int numStacks = 1;
    public int stackSize = 100;
    public bool useDefaultBoxesForChain = true;
    public float chainPlacementMultiplier = 1f;
}
