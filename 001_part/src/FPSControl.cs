/*
 * Drives a first-person character through a CharacterController, but only after SetSubscription
 * supplies a player subscription; until then Update returns at once. Each frame Update reads move,
 * sprint, vertical and look input from the control system. It eases a height target into a
 * vertical speed, moves the controller and rotates from stored euler angles. It also offsets and
 * rotates shakingObject for shake and wiggle, and sends the pose to the server at a fixed
 * interval. In cinematic mode, function keys record two poses and play a curve-timed interpolation
 * between them. Tutorial tips are raised when certain movements have not happened some seconds
 * after subscribing.
 */
using UnityEngine;
using Zenject;

[RequireComponent(typeof(CharacterController))]
public class FPSControl : MonoBehaviour, IViewObject
{
    #region Inject
    PlayerRequestDispatcher requests;
    IControlSystem controlSystem;
    OptionsManager options;
    TutorialTipTracker tipTracker;
    NotificationManager notificationManager;

    /// <summary>
    /// Zenject calls this before Start, and Start reads options, so injection must already have
    /// happened.
    /// </summary>
    [Inject]
    public void Construct(FPSControl.Settings settings, OptionsManager options, PlayerRequestDispatcher requests, 
        IControlSystem controlSystem, TutorialTipTracker tipTracker, NotificationManager notifier)
    {
        this.requests = requests;
        this.tipTracker = tipTracker;
        this.settings = settings;
        this.controlSystem = controlSystem;
        this.options = options;
        notificationManager = notifier;
    }
    #endregion

    [System.Serializable]
    public class Settings
    {
        /// <summary>
        /// Acceleration for Vector3.MoveTowards, in speed units per second.
        /// </summary>
        public float accel;
        public float speed;
        public float sprintSpeed;
        public float verticalMoveSpeed;
        public float verticalSmoothTime;
        /// <summary>
        /// Height bounds are measured as transform y minus TetraConstruct.HeightFuncSafe at the
        /// position, not as world y.
        /// </summary>
        public float minHeight;
        public float maxHeight;
    }

    /// <summary>
    /// Assigned in Start, so it holds whichever instance started last.
    /// </summary>
    public static FPSControl singleton;

    float targetHeight;
    float currentHeight;

    /// <summary>
    /// Written only through SmoothDamp's ref parameter and then used as the controller's vertical
    /// speed.
    /// </summary>
    float veloY;
    Vector3 velo;
    Vector3 euler;
    public ViewSubscription playerSub;
    public PlayerViewer viewer;

    /// <summary>
    /// Non-zero defaults keep the elapsed fraction in Update a finite division before any
    /// ScreenShake call.
    /// </summary>
    float screenShakeDuration = 0.01f;
    float screenShakeFreq = 0.1f;
    /// <summary>
    /// Count of upcoming frames with look input whose look delta is discarded.
    /// </summary>
    int clearTicks;

    CharacterController controller;

    float screenShakeStartTime;
    float screenShakeMagnitude;
    Vector3 screenShakeDir;

	[Header("Object shaken for screenshake")]
    public GameObject shakingObject;
    public AnimationCurve screenshakeFalloffCurve;

    float screenWiggleDuration = 0.01f;
    float screenWiggleFreq = 0.1f;

    /// <summary>
    /// Seconds between position requests sent to the server.
    /// </summary>
    public float serverUpdateInterval = 0.1f;
    float screenWiggleStartTime;
    float screenWiggleMagnitude;
    Vector3 screenWiggleDir;
    float smoothedDelta;
    Settings settings;

    float lastUpdate;

    /// <summary>
    /// True while the recorded start-to-end movement is playing; player move and look input is
    /// ignored then.
    /// </summary>
    bool holdingKey;
    Vector3 startPos;
    Vector3 endPos;
    Quaternion startRot;
    Quaternion endRot;
    float startTime;
    /// <summary>
    /// Playback length in seconds; F7 and F9 scale it.
    /// </summary>
    float totalTime = 3;
    /// <summary>
    /// Maps elapsed playback fraction to the interpolation factor between start and end poses.
    /// </summary>
    public AnimationCurve recordedAnimMovementCurve;
    
    private void Start()
    {
        velo = Vector3.zero;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        controller = GetComponent<CharacterController>();
        singleton = this;
        // Needs the third-person camera references assigned in the Inspector.
        SetThirdPerson(options.thirdPerson);
    }

    bool sprinting;
    const string moveForwardTip = "MoveForwardTip";
    const string strafeTip = "StrafeTip";
    const string moveUpTip = "MoveUpTip";
    const string moveDownTip = "MoveDownTip";
    bool movedForward;
    bool strafed;
    bool movedUp;
    bool movedDown;
    /// <summary>
    /// Seconds after SetSubscription before each tip may be shown: 10 for forward, 60 for strafing,
    /// 90 for each vertical direction.
    /// </summary>
    const float noMovementForwardCheckTime = 10;
    const float noStrafingCheckTime = 60;
    const float noVerticalCheckTime = 90;
    float startTutorialTipCheckTime;

    public void SetEuler(Vector3 euler)
    {
        this.euler = euler;
        // Maps pitch from 0..360 into a signed range, e.g. 350 becomes -10, so the pitch clamp in
        // Update works around zero.
        if(this.euler.x > 180)
        {
            this.euler.x -= 360;
        }
        SetRotationFromEuler();
    }

    public void ClearNextMove()
    {
        // Drops look input on the next two frames that have any, e.g. after a forced view change.
        clearTicks = 2;
    }

    public void ScreenShake(float magnitude, float freq, float duration, Vector3 direction, float delay = 0)
    {
        screenShakeDuration = duration;
        // Uses unscaled time, so the shake still runs when the time scale is zero; delay pushes
        // the start later.
        screenShakeStartTime = Time.unscaledTime + delay;
        screenShakeMagnitude = magnitude;
        screenShakeFreq = freq;
        screenShakeDir = direction;
    }

    public void ScreenWiggle(float magnitude, float freq, float duration, Vector3 euler)
    {
        screenWiggleDuration = duration;
        screenWiggleStartTime = Time.unscaledTime;
        screenWiggleMagnitude = magnitude;
        screenWiggleFreq = freq;
        screenWiggleDir = euler;
    }

    /// <summary>
    /// Order matters: position and height are updated before look, and look before shake, so the
    /// camera effects act on this frame's pose.
    /// </summary>
    void Update()
    {
        if (playerSub == null)
        {
            return;
        }
        Vector2 vector = controlSystem.GetVector(ControlType.Move);

        // Sprint latches on a press and is cleared as soon as move input falls to sqrMagnitude 0.1
        // or below.
        sprinting |= controlSystem.GetButtonDown(ControlType.Sprint);
        sprinting &= vector.sqrMagnitude > 0.1f;

        smoothedDelta = Time.deltaTime;

        float speed = sprinting ? settings.sprintSpeed : settings.speed;
        
        Vector3 forward = new Vector3(transform.forward.x, 0, transform.forward.z);
        // When looking straight up or down the flattened forward is zero, and transform.up then
        // lies horizontal and stands in for it.
        if(forward == Vector3.zero)
        {
            forward = transform.up;
        }
        

        // MoveDown wins when both vertical buttons are held.
        if (controlSystem.GetButton(ControlType.MoveDown))
        {
            targetHeight -= settings.verticalMoveSpeed * Time.deltaTime;
            movedDown = true;
        }
        else if (controlSystem.GetButton(ControlType.MoveUp))
        {
            targetHeight += settings.verticalMoveSpeed * Time.deltaTime;
            movedUp = true;
        }

        targetHeight = Mathf.Clamp(targetHeight, settings.minHeight, settings.maxHeight);
        // The second clamp keeps the target within 1.5 of the current height, so it cannot run far
        // ahead while the controller is blocked.
        targetHeight = Mathf.Clamp(targetHeight, currentHeight - 1.5f, currentHeight + 1.5f);

        // The return value is discarded; only veloY, updated by reference, feeds the vertical
        // movement below.
        Mathf.SmoothDamp(currentHeight, targetHeight, ref veloY, settings.verticalSmoothTime);

        Vector3 rightish = transform.right * vector.x * speed;
        Vector3 frontish = forward.normalized * vector.y * speed;

        // Horizontal velocity eases toward the input direction at accel per second instead of
        // jumping to it.
        velo = Vector3.MoveTowards(velo, rightish + frontish, settings.accel * Time.deltaTime);
        strafed |= vector.x != 0;
        movedForward |= vector.y != 0;

        if (Overlord.main.isCinematic)
        {
            if (Input.GetKeyDown(KeyCode.F1))
            {
                // F1 and F2 record the start and end poses, and F3 sets both to the current pose.
                startPos = controller.transform.position;
                startRot = transform.localRotation;
                notificationManager.AddNotification(null, "Start Pos Set", 1f, null);
            }
            if (Input.GetKeyDown(KeyCode.F2))
            {
                endPos = controller.transform.position;
                endRot = transform.localRotation;
                notificationManager.AddNotification(null, "End Pos Set", 1f, null);
            }
            if (Input.GetKeyDown(KeyCode.F3))
            {
                startPos = controller.transform.position;
                endPos = controller.transform.position;
                startRot = transform.localRotation;
                endRot = transform.localRotation;
                notificationManager.AddNotification(null, "Start and End Set", 1f, null);
            }

            if (Input.GetKeyDown(KeyCode.F4))
            {
                controller.transform.position = startPos;
                transform.localRotation = startRot;
                // DeltaAngle turns 0..360 pitch into -180..180, and the heights are resynced so
                // the next frames do not pull the controller back toward the old height.
                euler.x = Mathf.DeltaAngle(0, transform.localRotation.eulerAngles.x);
                euler.y = transform.localRotation.eulerAngles.y;
                currentHeight = transform.position.y - TetraConstruct.HeightFuncSafe(startPos);
                targetHeight = currentHeight;

            }
            if (Input.GetKeyDown(KeyCode.F6))
            {
                controller.transform.position = endPos;
                transform.localRotation = endRot;
                euler.x = Mathf.DeltaAngle(0, transform.localRotation.eulerAngles.x);
                euler.y = transform.localRotation.eulerAngles.y;
                currentHeight = transform.position.y - TetraConstruct.HeightFuncSafe(endPos);
                targetHeight = currentHeight;
            }
            if (Input.GetKeyDown(KeyCode.F8))
            {
                // Toggles playback and restarts its clock; the controller jumps to the start pose
                // only when playback turns on.
                holdingKey = !holdingKey;
                startTime = Time.time;
                if (holdingKey)
                {
                    controller.transform.position = startPos;
                }
                notificationManager.AddNotification(null, "Play", 1f, null);
            }
            if (Input.GetKeyDown(KeyCode.F9))
            {
                // Each press lengthens playback by 10%, e.g. 3 s becomes 3.3 s; F7 shortens it by
                // 10%.
                totalTime *= 1.1f;
                notificationManager.AddNotification(null, "Record Time: " + totalTime, 1f, null);
            }
            if (Input.GetKeyDown(KeyCode.F7))
            {
                totalTime *= 0.9f;
                notificationManager.AddNotification(null, "Record Time: " + totalTime, 1f, null);
            }
        }



        if (holdingKey)
        {
            // The fraction keeps growing past 1 after totalTime, and playback continues until F8
            // turns it off.
            var time = recordedAnimMovementCurve.Evaluate((Time.time - startTime) / totalTime);
            controller.transform.position = Vector3.Lerp(startPos, endPos, time);
            transform.localRotation = Quaternion.Slerp(startRot, endRot, time);
            // Euler angles are kept in step with the interpolated rotation so look control resumes
            // from the playback pose.
            euler.x = Mathf.DeltaAngle(0, transform.localRotation.eulerAngles.x);
            euler.y = transform.localRotation.eulerAngles.y;
            currentHeight = transform.position.y - TetraConstruct.HeightFuncSafe(controller.transform.position);
            targetHeight = currentHeight;
        }
        else
        {
            // The vertical part of velo is replaced each frame by the smoothed height speed.
            velo.y = veloY;
            controller.Move(velo * smoothedDelta);
            Vector3 pos = controller.transform.position;
            // currentHeight is remeasured after the move, so the next frame's 1.5 clamp uses where
            // the controller ended up.
            currentHeight = transform.position.y - TetraConstruct.HeightFuncSafe(pos);
            controller.transform.position = pos;
        }


        Vector2 lookVector = controlSystem.GetVector(ControlType.Look);
        // Vertical look is scaled to 0.8 and inverted into pitch; horizontal look becomes yaw.
        Vector3 diff = new Vector3(-lookVector.y * 0.8f, lookVector.x, 0);

        if (holdingKey)
        {
            diff = Vector2.zero;
        }

        if (clearTicks > 0 && diff.sqrMagnitude > 0)
        {
            // clearTicks only counts down on frames that actually have look input.
            clearTicks--;
            diff = Vector2.zero;
        }
        euler += diff;
        euler.x = Mathf.Clamp(euler.x, -90, noVerticalCheckTime);
        if (!holdingKey)
        {
            SetRotationFromEuler();
        }

        //Screen shake
        float percentageFinished = (Time.unscaledTime - screenShakeStartTime) / screenShakeDuration;
        if (percentageFinished > 0 && percentageFinished < 1)
        {
            float currentMag = screenShakeMagnitude * screenshakeFalloffCurve.Evaluate(percentageFinished);
            Vector3 offset = screenShakeDir * currentMag * Mathf.Sin(percentageFinished * screenShakeFreq);
            // After normalizing, the sine only decides the sign of the offset; its size comes from
            // currentMag, e.g. direction (1,0,0) with a negative sine gives an x offset of
            // -currentMag.
            offset = offset.normalized;
            shakingObject.transform.localPosition = currentMag * offset;
        }
        else
        {
            shakingObject.transform.localPosition = Vector3.zero;
        }

        //Screen wiggle
        float percWiggleFinished = (Time.unscaledTime - screenWiggleStartTime) / screenWiggleDuration;
        if (percWiggleFinished > 0 && percWiggleFinished < 1)
        {
            Vector3 offset = screenWiggleDir * screenWiggleMagnitude * Mathf.Sin(percWiggleFinished * screenWiggleFreq);
            // The wiggle compounds onto the existing rotation each frame; after it ends, the
            // rotation returns to identity at 16 degrees per second.
            shakingObject.transform.localRotation *= Quaternion.Euler(offset);
        }
        else
        {
            shakingObject.transform.localRotation = Quaternion.RotateTowards(shakingObject.transform.localRotation, Quaternion.identity, 16 * Time.deltaTime);
        }

        if(playerSub != null && serverUpdateInterval + lastUpdate < Time.time)
        {
            lastUpdate = Time.time;
            // Sends the speed for the current mode, walk or sprint, rather than the measured
            // velocity.
            requests.RequestPlayerMove(playerSub.objectID, transform.position, new quat(transform.localRotation), speed);
        }

        // Zero until SetSubscription starts the tutorial timer.
        if(startTutorialTipCheckTime != 0)
        {
            float timeSinceStart = Time.time - startTutorialTipCheckTime;
            if(timeSinceStart > noMovementForwardCheckTime && !movedForward)
            {
                tipTracker.SetLocalKey(moveForwardTip);
            }
            if (timeSinceStart > noStrafingCheckTime && !strafed)
            {
                tipTracker.SetLocalKey(strafeTip);
            }
            if (timeSinceStart > noVerticalCheckTime && !movedUp)
            {
                tipTracker.SetLocalKey(moveUpTip);
            }
            if (timeSinceStart > noVerticalCheckTime && !movedDown)
            {
                tipTracker.SetLocalKey(moveDownTip);
            }

        }
    }

    void SetRotationFromEuler()
    {
        // Yaw about world up is applied after pitch about the local right axis, so the view never
        // rolls.
        Quaternion vShift = Quaternion.AngleAxis(euler.x, Vector3.right);
        Quaternion hShift = Quaternion.AngleAxis(euler.y, Vector3.up);
        transform.localRotation = hShift * vShift;
    }

    public void SetSubscription(ViewSubscription subscription)
    {
        playerSub = subscription;
        subscription.RequestViewUpdate(this);
        // The position must be set before the height is measured; the height sample uses x and z
        // with y zeroed.
        transform.position = subscription.pos;
        viewer.SetSubscription(subscription);
        currentHeight = transform.position.y - TetraConstruct.HeightFuncSafe(new Vector3(transform.position.x, 0, transform.position.z));
        targetHeight = currentHeight;
        // The rotation passes through SetEuler so that pitch is wrapped into the signed range.
        Vector3 euler = subscription.rot.quaternion.eulerAngles;
        SetEuler(euler);
        startTutorialTipCheckTime = Time.time;
    }

    public void ResetView()
    {
    }

    public void UpdateView()
    {
    }
    
    #region Third Person
    [Header("Third person setups")]
    public Camera targetCamera;
    public Transform targetCameraTransform;
    public LayerMask firstPersonMask;
    public LayerMask thirdPersonMask;
    public Transform firstPersonPos;
    public Transform thirdPersonPos;

    public void SetThirdPerson(bool thirdPerson)
    {
        // Switches between two anchor transforms and culling masks, for example to hide the
        // player's own model in first person.
        targetCamera.cullingMask = thirdPerson ? thirdPersonMask : firstPersonMask;
        targetCameraTransform.position = thirdPerson ? thirdPersonPos.position : firstPersonPos.position;
        targetCameraTransform.rotation = thirdPerson ? thirdPersonPos.rotation : firstPersonPos.rotation;
    }
    #endregion
}
