/*
 * Smoothly moves and rotates the local transform toward its targets and can extrapolate from the
 * step between the last two targets. It also drives a looping movement sound whose volume follows
 * speed. SetSettings must be called before the first Update, which reads followerSettings
 * unconditionally. Each targetPos assignment records the previous target, the step and the time.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// A class meant to follow some other position on the site for less jittery movement.
/// </summary>
public class PositionFollower : MonoBehaviour
{
    private Vector3 _targetPos;
    /// <summary>
    /// estimatedVelocity is the displacement between successive assignments, not per second.
    /// Setting (0,0,0) and then (1,0,0) gives (1,0,0).
    /// </summary>
    public Vector3 targetPos {
        get {
            return _targetPos;
        }
        set {
            lastPos = _targetPos;
            _targetPos = value;
            estimatedVelocity = targetPos - lastPos;
            lastTimeSet = Time.time;
        }
    }
    public Quaternion targetRot;

    //Stuff for the settings..?
    public PositionFollowerSettings followerSettings {
        get;
        private set;
    }

    //Here to get audio stuff
    private AudioSource movementSource;

    //private vars
    Vector3 estimatedVelocity;
    Vector3 lastPos;
    float lastTimeSet;
    private AudioGroup currentGroup;

    public void SetSettings(PositionFollowerSettings followerSettings) {
        this.followerSettings = followerSettings;
        if (followerSettings.movementSFX != null) {
            AudioGroup group = followerSettings.movementSFX;
            SetAudioGroup(group);
        }
    }

    /// <summary>
    /// The AudioSource is added once, fully 3D and routed to the fx mixer group, and reused
    /// afterwards. A null group just stops it. Volume starts at 0 and Update fades it in.
    /// </summary>
    public void SetAudioGroup(AudioGroup group) {
        currentGroup = group;
        if(movementSource == null) {
            movementSource = this.gameObject.AddComponent<AudioSource>();
            movementSource.spatialBlend = 1.0f;
            movementSource.outputAudioMixerGroup = ItemDatabase.singleton.fxGroup;
        }
        movementSource.Stop();
        if (group == null) {
            return;
        }
        group.SetupAudioSource(movementSource);
        movementSource.loop = true;
        movementSource.Play();
        movementSource.volume = 0;
    }

    void Update()
    {
        Vector3 change;
        if (followerSettings.velocityEstimation) {
            //vel * time.deltaTime = change, so change/time.deltatime=vel
            Vector3 estimatedLocation = targetPos + estimatedVelocity * (Mathf.Min(Time.time - lastTimeSet, 0.1f));
            change = estimatedLocation - transform.localPosition;
            transform.localPosition = Vector3.Lerp(transform.localPosition, estimatedLocation, followerSettings.positionCorrection * Time.deltaTime);
        }
        else {
            change = targetPos - transform.localPosition;
            transform.localPosition = Vector3.Lerp(transform.localPosition, targetPos, followerSettings.positionCorrection * Time.deltaTime);
        }
        if (movementSource != null && currentGroup != null) {
            // The volume goal compares this frame's remaining distance with the maximum per-frame
            // distance. With a max speed of 2 and deltaTime 0.02, the maximum is 0.04, so a change
            // of 0.02 gives half of volumeMultiplier.
            float goal = currentGroup.volumeMultiplier * Mathf.Clamp01(change.magnitude / (Time.deltaTime * followerSettings.movementFxMaxSpeed));
            // Volume changes by at most 2 per second, which avoids clicks when speed jumps.
            movementSource.volume = Mathf.MoveTowards(movementSource.volume, goal, Time.deltaTime * 2);
        }
        transform.localRotation = Quaternion.Slerp(transform.localRotation, targetRot, followerSettings.rotationCorrection * Time.deltaTime);

        lastPos = targetPos;
    }
}
