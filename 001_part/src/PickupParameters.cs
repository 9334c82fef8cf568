/*
 * Asset holding an optional replacement pickup item and its maximum count.
 */
using UnityEngine;

public class PickupParameters : ScriptableObject
{
    public Item pickupOverride;
    public int overrideCountMax;
}
