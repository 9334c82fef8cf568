/*
 * Tuning asset for PositionFollower: correction rates multiplied by deltaTime as lerp and slerp
 * factors, whether to extrapolate, the movement sound and the speed that reaches full volume.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "positionFollowerSettings", menuName = "Settings/PositionFollower", order = 1)]
public class PositionFollowerSettings : ScriptableObject
{
    public float positionCorrection;
    public float rotationCorrection;
    public bool velocityEstimation;
    [Header("Audio stuff")]
    public AudioGroup movementSFX;
    public float movementFxMaxSpeed;
}
