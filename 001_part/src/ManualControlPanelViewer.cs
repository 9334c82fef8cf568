/*
 * Lets a local player drive a linked world object. Between StartDriving and StopDriving, each
 * Update reads the move vector and the interact button and sends them as control packets to the
 * request dispatcher, tagged with the object ID of the linked viewer's subscription. The first
 * interact press after driving starts is not forwarded; only later presses send 1. GetVisualTarget
 * returns the point to look at: either the linked viewer's position or targetLookPos.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class ManualControlPanelViewer : MonoBehaviour
{
    public const string SKEY_LinkedDrivable = "linkedDrivable";

    IControlSystem controlSystem;
    PlayerRequestDispatcher requests;

    public WorldObjectViewer linkedViewer;

    public Transform targetLookPos;
    public Transform targetPlayerPos;

    public float targetPlayerDistance;

    public bool lookAtViewer = true;

    public float positionSmoothTime = .44f;

    public ControlPrompt[] prompts;

    /// <summary>
    /// Cached control packets that will be sent each time we're driving
    /// </summary>
    List<ControlPacket> packets;

    /// <summary>
    /// Cached subscription to send the control packets
    /// </summary>
    protected ViewSubscription viewerSub;

    protected bool isDriving;
    private bool firstInteractCleared;
    private ulong drivingPlayer;

    [Inject]
    public void Inject(IControlSystem controlSystem, PlayerRequestDispatcher requests)
    {
        this.requests = requests;
        this.controlSystem = controlSystem;
    }

    /// <summary>
    /// Called to take over control of the mothership, send controls to server, etc...
    /// </summary>
    /// <param name="player">Who is piloting</param>
    public virtual void StartDriving(ulong player)
    {
        drivingPlayer = player;
        isDriving = true;

        firstInteractCleared = false;

        // The subscription is captured once at start, and DrivingControls sends its objectID every
        // frame.
        viewerSub = linkedViewer.subscription;
    }

    public virtual void StopDriving()
    {
        isDriving = false;
    }

    protected virtual void DrivingControls()
    {
        // The list is created once, then cleared and refilled each frame rather than reallocated.
        packets = packets ?? new List<ControlPacket>();

        packets.Clear();

        var moveVector = controlSystem.GetVector(ControlType.Move);

        packets.Add(new ControlPacket
        {
            type = ControlType.MoveForward,
            val = moveVector.y
        });
        packets.Add(new ControlPacket
        {
            type = ControlType.MoveRight,
            val = moveVector.x
        });
        // This sends 1 only on a press frame after firstInteractCleared is already true; the flag
        // is set below, after sending, so the first press frame itself sends 0.
        packets.Add(new ControlPacket
        {
            type = ControlType.Interact,
            val = firstInteractCleared && controlSystem.GetButtonDown(ControlType.Interact) ? 1 : 0,
        });

        // Each frame sends three packets: forward from move.y, right from move.x, and interact.
        requests.RequestDriveSomething(drivingPlayer, viewerSub.objectID, packets);

        firstInteractCleared = firstInteractCleared || controlSystem.GetButtonDown(ControlType.Interact);
    }

    private void Update()
    {
        if(isDriving)
        {
            DrivingControls();
        }
    }

    public virtual Vector3 GetVisualTarget()
    {
        if(lookAtViewer)
        {
            return linkedViewer.transform.position;
        }else
        {
            return targetLookPos.position;
        }
    }
}
