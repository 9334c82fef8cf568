/*
 * Asset holding player tuning values; Player reads the build multiplier and sprint scariness
 * bonus.
 */
using UnityEngine;

public class PlayerParameters : ScriptableObject
{
    public int inventorySize;
    public float buildTimeMultiplier;
    public GameObject remotePlayerPrefab;
    public float additionalScarinessWhenSprinting;
}
