/*
 * Tuning asset for builders: the placement arc geometry, control speed per axis and control
 * timeout.
 */
using UnityEngine;

public class BuilderParameters : ScriptableObject
{
    public v3 buildOffset;
    public float buildDistance;
    public float buildWidth;

    [Header("Player Control")]
    public Vector2 controlDelta;
    public float controlResetTime;
}
