/*
 * Sends a haptic pulse of duration_usec microseconds to a hand when it starts hovering.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class HapticBump : MonoBehaviour
{
    public ushort duration_usec = 500;
    
    private void OnHandHoverBegin(Hand hand)
    {
        hand.TriggerHapticPulse(duration_usec);
    }
}
