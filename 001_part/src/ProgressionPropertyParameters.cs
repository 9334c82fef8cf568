/*
 * Asset listing research nodes to unlock alongside an int array of unlock numbers.
 */
using UnityEngine;

public class ProgressionPropertyParameters : ScriptableObject
{
    public ResearchNode[] unlocks;
    public int[] unlockNums;
}
