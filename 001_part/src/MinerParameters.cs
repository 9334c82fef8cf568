/*
 * Per-item miner settings, read by Miner when it is built and by MinerUI for the capacity display.
 */
using UnityEngine;

public class MinerParameters : ScriptableObject
{
    public int inventorySize;
    public float speedMultiplier;
    public v3 miningOffset;
}
