/*
 * Build tuning read by ItemFactory.OnBuild: a slot-capacity multiplier and a multiplier on smelt
 * time.
 */
using UnityEngine;

public class FactoryParameters : ScriptableObject
{
    public int inventorySizeMultiplier;
    public float productionSpeedMultiplier;
}
