// The flat player prefab's third person set-up (FPSControl's "Third person setups" fields): the head camera
// moves between an eye anchor and an anchor behind and above the body; first person leaves out the
// player's own body layer, third person draws every layer.
using UnityEngine;

public static partial class GameScene
{
    /// <summary>The layer of the local player's own body, hidden from its first person camera.</summary>
    const int LocalPlayerLayer = 9;

    static void ThirdPersonRig(FPSControl fps, Camera head)
    {
        fps.targetCamera = head;
        fps.targetCameraTransform = head.transform;
        fps.firstPersonPos = Wiring.Child(fps, "FirstPersonPos").transform;
        fps.firstPersonPos.localPosition = head.transform.localPosition;
        fps.thirdPersonPos = Wiring.Child(fps, "ThirdPersonPos").transform;
        fps.thirdPersonPos.localPosition = head.transform.localPosition + new Vector3(0f, 1f, -4f);
        fps.firstPersonMask = ~(1 << LocalPlayerLayer);
        fps.thirdPersonMask = ~0;
    }
}
