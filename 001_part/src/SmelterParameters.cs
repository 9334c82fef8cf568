/*
 * Smelter build settings read in OnBuild: emulated smelter, input stacks, speed.
 */
using UnityEngine;

public class SmelterParameters : ScriptableObject
{
    public Item emulatingSmelter = null;
    public int inputStacks;
    public float speedMultiplier;
}
