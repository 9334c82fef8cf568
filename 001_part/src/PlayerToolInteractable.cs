/*
 * Lets a hand grab a spawned tool, hands the tool to that hand's state and clears the tools
 * spawned for the spawning hand. Once the grab ends, the tool is detached and destroyed.
 * HandHoverUpdate attaches on grab start and Update watches for release. Inject must run before
 * either, because it caches the Interactable and IVRTool components both of them use.
 */
using Valve.VR;
using Valve.VR.InteractionSystem;
using Zenject;
using UnityEngine;

[RequireComponent(typeof(Interactable))]
public class PlayerToolInteractable : MonoBehaviour
{
    Interactable interactable;
    VRPlayerInteraction playerInteraction;
    IVRTool vrTool;
    VRPlayerInteraction.HandVRStateInfo spawningHand;

    /// <summary>
    /// The tool snaps to the hand's pose, displaces whatever the hand held and becomes a child of
    /// the hand.
    /// </summary>
    Hand.AttachmentFlags attachmentFlags = Hand.AttachmentFlags.SnapOnAttach | Hand.AttachmentFlags.DetachOthers | Hand.AttachmentFlags.ParentToHand;

    [Inject]
    public void Inject(VRPlayerInteraction playerInteraction) {
        this.playerInteraction = playerInteraction;
        interactable = GetComponent<Interactable>();
        vrTool = GetComponent<IVRTool>();
    }

    public void SetSpawningHand(VRPlayerInteraction.HandVRStateInfo spawningHand) {
        this.spawningHand = spawningHand;
    }

    private void HandHoverUpdate(Hand hand) {
        GrabTypes startingGrabType = hand.GetGrabStarting();
        bool isGrabEnding = hand.IsGrabEnding(this.gameObject);
        // Only an unattached tool reacts, so a second hand starting a grab while the tool is held
        // is ignored.
        if (interactable.attachedToHand == null && startingGrabType != GrabTypes.None) {
            hand.AttachObject(gameObject, startingGrabType, attachmentFlags);
            VRPlayerInteraction.HandVRStateInfo state = playerInteraction.GetInfoFromHand(hand);
            vrTool.Attach(state);
            state.currentTool = gameObject;
            playerInteraction.DestroyTools(spawningHand);
        }
    }

    void Update() {
        if(interactable.attachedToHand != null) {
            Hand attachedToHand = interactable.attachedToHand;
            // Releasing never drops the tool into the world: it is detached, told to detach,
            // cleared from the hand state and destroyed.
            if (attachedToHand.IsGrabEnding(this.gameObject)) {
                attachedToHand.DetachObject(gameObject);
                VRPlayerInteraction.HandVRStateInfo state = playerInteraction.GetInfoFromHand(attachedToHand);
                vrTool.Detach();
                state.currentTool = null;
                Destroy(gameObject);
            }
        }
    }
}
