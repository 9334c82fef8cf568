using UnityEngine;
using Valve.VR.InteractionSystem;

/// <summary>
/// Base for objects a VR hand uses by reaching into them: a hand entering the object's volume (its
/// hover volume, or a trigger collider belonging to a hand) calls OnEnterVolume, and leaving calls
/// OnExitVolume.
/// </summary>
public class VRInteractable : MonoBehaviour
{
    public virtual void OnEnterVolume()
    {
    }

    public virtual void OnExitVolume()
    {
    }

    // Sent by SteamVR's Hand to the object it starts and stops hovering.
    private void OnHandHoverBegin(Hand hand)
    {
        OnEnterVolume();
    }

    private void OnHandHoverEnd(Hand hand)
    {
        OnExitVolume();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.GetComponentInParent<Hand>() != null)
        {
            OnEnterVolume();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.GetComponentInParent<Hand>() != null)
        {
            OnExitVolume();
        }
    }
}
