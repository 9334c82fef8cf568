using UnityEngine;

/// <summary>
/// The watch on a VR hand. showVector is a local direction of the watch: VRPlayerInteraction shows
/// the watch only while that direction, in world space, points away from the headset camera.
/// </summary>
public class WristWatchStatus : MonoBehaviour
{
    public Vector3 showVector = Vector3.up;
}
