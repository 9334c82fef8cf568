/*
 * Asset holding the growth timing, next stage and harvest flag that Vegetable copies when
 * constructed.
 */
using UnityEngine;

public class VegetableParameters : ScriptableObject
{
    public float growTime;
    [Tooltip("When watered, how much less time gets added to growtime")]
    public float waterTimeReduction;
    public Item nextStage;
    public bool harvestable;
}
