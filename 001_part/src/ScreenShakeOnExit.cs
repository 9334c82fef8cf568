/*
 * Animator state machine behaviour that starts a screen shake with the configured magnitude,
 * frequency, duration and direction when its state machine is exited.
 */
using UnityEngine;

public class ScreenShakeOnExit : StateMachineBehaviour
{
    public float magnitude;
    public float freq;
    public float duration;
    public Vector3 direction;
    
    public override void OnStateMachineExit(Animator animator, int stateMachinePathHash)
    {
        FPSControl.singleton.ScreenShake(magnitude, freq, duration, direction);
    }
}
