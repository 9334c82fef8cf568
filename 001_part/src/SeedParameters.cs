/*
 * Asset holding a seed's chance to grow and its growing and dying delays.
 */
using UnityEngine;

public class SeedParameters : ScriptableObject
{
    public float plantingProbability;

    public float plantingTime;

    public float deathTime;
}
