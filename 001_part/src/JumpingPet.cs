/*
 * Drives a pet through a repeating three-state cycle: it waits a randomized interval, crouches for
 * crouchTime, then gets a physics impulse and waits again once it collides with something. Each
 * state has optional setup, cleanup and per-frame actions, held in arrays indexed by the state's
 * integer value. SwitchState runs these actions in order, and Update calls the current state's
 * per-frame action.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(AudioGroupPlayer))]
[RequireComponent(typeof(Rigidbody))]
public class JumpingPet : MonoBehaviour
{
    private void Start()
    {
        // Each array has one slot per state, in enum order Waiting, Crouching, MidAir; a null slot
        // means nothing runs for that state.
        setupActions = new Action[(int)JumpState.Count]
        {
            WaitSetup,
            null,
            null
        };

        cleanupActions = new Action[(int)JumpState.Count]
        {
            null,
            EndCrouch,
            null
        };

        updateActions = new Action[(int)JumpState.Count]
        {
            Waiting,
            Crouching,
            InAir
        };

        player = GetComponent<AudioGroupPlayer>();
        rigidbody = GetComponent<Rigidbody>();

        // currentState already defaults to Waiting, so this runs no cleanup and only WaitSetup,
        // which picks the first jump time.
        SwitchState(JumpState.Waiting);
    }

    private void WaitSetup()
    {
        // Example: jumpInterval 2 and jumpVariance 1 schedule the jump between 2 and 3 seconds
        // after entering Waiting.
        nextJump = Time.time + jumpInterval + jumpVariance * UnityEngine.Random.value;
    }
    private void Waiting()
    {
        if(Time.time > nextJump)
        {
            SwitchState(JumpingPet.JumpState.Crouching);
        }
    }

    private void Crouching()
    {

        if (Time.time - stateSwitchTime > crouchTime)
        {
            SwitchState(JumpingPet.JumpState.MidAir);
        }
    }

    /// <summary>
    /// Runs when leaving Crouching. It picks a random horizontal direction, sets its height to 0.5
    /// and normalizes it, so the launch always points partly upward; a centre pick of (0, 0) gives
    /// straight up. The impulse has magnitude jumpForce.
    /// </summary>
    private void EndCrouch()
    {
        transform.localScale = Vector3.one;
        Vector2 jump = UnityEngine.Random.insideUnitCircle;
        Vector3 jump3d = new Vector3(jump.x, 0.5f, jump.y);
        jump3d = jump3d.normalized;
        rigidbody.AddForce(jump3d * jumpForce, ForceMode.Impulse);
        if (jumpNoise != null) player.PlayAudioGroup(jumpNoise);
    }

    private void InAir()
    {

    }
    /// <summary>
    /// Any collision ends the jump, but only while MidAir; contacts in other states are ignored.
    /// </summary>
    private void OnCollisionEnter()
    {
        if (currentState == JumpState.MidAir)
        {
            SwitchState(JumpState.Waiting);
        }
    }

    private void Update()
    {
        if(updateActions[(int)currentState] != null) updateActions[(int)currentState]();
    }

    private void SwitchState(JumpState newState)
    {
        // The old state's cleanup runs before the new state's setup, and the switch time is taken
        // last, so Crouching measures crouchTime from this moment.
        if (cleanupActions[(int)currentState] != null) cleanupActions[(int)currentState]();
        currentState = newState;
        if (setupActions[(int)currentState] != null) setupActions[(int)currentState]();
        stateSwitchTime = Time.time;
    }

    private enum JumpState
    {
        Waiting,
        Crouching,
        MidAir,
        Count
    }
    public float jumpInterval;
    public float jumpVariance;
    public float jumpForce;
    public float orientForce;
    public float orientInterval;
    public AudioGroup petNoise;
    public AudioGroup jumpNoise;
    public float petNoiseInterval;
    public float crouchTime;

    private JumpState currentState;
    private float lastJumpTime;
    private float lastResetOrientationTime;
    private Rigidbody rigidbody;
    private float lastPetNoise;
    private AudioGroupPlayer player;

    private Action[] setupActions;
    private Action[] cleanupActions;
    private Action[] updateActions;

    private float nextJump;
    private float stateSwitchTime;
}
