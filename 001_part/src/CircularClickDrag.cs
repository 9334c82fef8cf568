/*
 * Turns mouse drags or SteamVR hand grabs into an angle in degrees about one local axis, stored in
 * outAngle, then writes it into a LinearMapping value and, optionally, into this transform's local
 * rotation. Start finds the collider and mapping, builds the axis vector and the base rotation,
 * and applies the starting angle once. Mouse input records a start position in OnBeginDrag, and
 * each OnDrag adds the scaled mouse offset to startAngle. VR input stores a hand-relative
 * reference direction when a grab begins, and each hover frame adds that direction's in-plane
 * angle to startAngle. When limited and not dragging, Update reads the angle back from
 * linearMapping.value, so whatever sets the mapping also turns the object.
 */
using Valve.VR.InteractionSystem;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Interactable))]
public class CircularClickDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    [Tooltip("The axis around which the circular drive will rotate in local space")]
    public Axis_t axisOfRotation;

    [Tooltip("Mouse axis that causes rotation")]
    public Axis_t mouseRotationAxis = Axis_t.YAxis;


    [Tooltip("Reverse rotation")]
    public bool reversedRot = false;

    [Tooltip("Reverse drag rotation")]
    public bool reversed = false;

    [Tooltip("Mouse sensitivity, normalized for screen height.")]
    public float sensitivity;

    [Tooltip("Child GameObject which has the Collider component to initiate interaction, only needs to be set if there is more than one Collider child")]
    public Collider childCollider;
    [Tooltip("A LinearMapping component to drive, if not specified one will be dynamically added to this GameObject")]
    public LinearMapping linearMapping;

    [Header("Limited Rotation")]
    [Tooltip("If true, the rotation will be limited to [minAngle, maxAngle], if false, the rotation is unlimited")]
    public bool limited = false;
    [Tooltip("If limited is true, the specifies the lower limit, otherwise value is unused")]
    [Header("Limited Rotation Min")]
    public float minAngle = -45.0f;
    [Header("Limited Rotation Max")]
    [Tooltip("If limited is true, the specifies the upper limit, otherwise value is unused")]
    public float maxAngle = 45.0f;
    [Tooltip("If true, the transform of the GameObject this component is on will be rotated accordingly")]
    public bool rotateGameObject = true;
    [Tooltip("If limited, event invoked when minAngle is reached")]
    public UnityEvent onMinAngle;
    [Tooltip("If limited, event invoked when maxAngle is reached")]
    public UnityEvent onMaxAngle;
    public UnityEvent pointerDown;
    public UnityEvent pointerUp;
    /// <summary>
    /// Recomputed in Start as the unit rotation axis expressed in world space through the parent's
    /// matrix.
    /// </summary>
    Vector3 worldPlaneNormal = new Vector3(1.0f, 0.0f, 0.0f);
    Vector3 localPlaneNormal = new Vector3(1.0f, 0.0f, 0.0f);
    private Quaternion start;
    /// <summary>
    /// Current angle in degrees, added on top of the base rotation in start.
    /// </summary>
    public float outAngle;
    /// <summary>
    /// Value of outAngle when a drag or grab begins; each recomputation adds the new offset to it
    /// rather than accumulating.
    /// </summary>
    private float startAngle;
    Vector2 startingMousePos;
    Quaternion originalRotation;
    /// <summary>
    /// Reference direction stored in the grabbing hand's local space, so it turns with the hand.
    /// </summary>
    private Vector3 relativeHandOrthoVector;
    private Hand rotatingHand;
    private bool dragging;
    /// <summary>
    /// The values 0, 1 and 2 double as indices into Vector3 components throughout this class.
    /// </summary>
    public enum Axis_t
    {
        XAxis,
        YAxis,
        ZAxis
    };

    //-------------------------------------------------
    void Start()
    {
        if (childCollider == null)
        {
            childCollider = GetComponentInChildren<Collider>();
        }
        if (linearMapping == null)
        {
            linearMapping = GetComponent<LinearMapping>();
        }
        if (linearMapping == null)
        {
            linearMapping = gameObject.AddComponent<LinearMapping>();
        }



        worldPlaneNormal = new Vector3(0.0f, 0.0f, 0.0f);
        // For example, ZAxis (index 2) gives the unit vector (0, 0, 1).
        worldPlaneNormal[(int)axisOfRotation] = 1.0f;

        localPlaneNormal = worldPlaneNormal;
        if (transform.parent)
        {
            worldPlaneNormal = transform.parent.localToWorldMatrix.MultiplyVector(worldPlaneNormal).normalized;
        }


        // Limited mode keeps the full local rotation as the base, so the angle adds to any
        // existing tilt. Unlimited mode rebuilds the base from only the Euler component about the
        // chosen axis, which drops rotation about the other axes.
        if (limited)
        {
            start = transform.localRotation;
            outAngle = 0.0f;
        }
        else
        {
            start = Quaternion.AngleAxis(transform.localEulerAngles[(int)axisOfRotation], localPlaneNormal);
            outAngle = 0.0f;
        }


        // Called once here so the mapping and transform match outAngle 0 before any input arrives.
        UpdateLinearMapping();
        UpdateGameObject();

    }

    private void UpdateLinearMapping()
    {
        if (limited)
        {
            // Normalizes the angle to 0..1 across the range; for example, min -45, max 45 and
            // outAngle 0 give 0.5.
            linearMapping.value = (outAngle - minAngle) / (maxAngle - minAngle);
        }
        else // Fix up output angle to 0-360 range for linear mapping
        {
            float angle = outAngle / 360;
            // Keeps only the fractional turn; for example, -90 gives -0.25 - floor(-0.25) = 0.75.
            linearMapping.value = angle - Mathf.Floor(angle);
        }
    }
    private void UpdateGameObject()
    {
        if (rotateGameObject)
        {
            float angle = reversedRot ? -outAngle : outAngle;
            // The base rotation comes first, so the angle is applied about the local axis on top
            // of it.
            transform.localRotation = start * Quaternion.AngleAxis(angle, localPlaneNormal);
        }
    }

    private void UpdateAllNonVR()
    {
        ComputeAngle();
        UpdateLinearMapping();
        UpdateGameObject();
    }

    void ComputeAngle()
    {
        // Mouse offset in pixels since OnBeginDrag.
        Vector3 mouserot = (Vector3)Input.mousePosition - (Vector3)startingMousePos;
        // Dividing both components by screen height makes a drag of one full screen height equal
        // 1.0, whatever the resolution. With sensitivity 180, a vertical drag of half the screen
        // adds 90 degrees.
        mouserot.x /= Screen.height;
        mouserot.y /= Screen.height;
        float actamt = (reversed) ? -mouserot[(int)mouseRotationAxis] : mouserot[(int)mouseRotationAxis];
        outAngle = startAngle + actamt * sensitivity;

        if (limited)
        {
            float clampedAngle = Mathf.Clamp(outAngle, minAngle, maxAngle);

            // The min and max events fire only when the raw angle overshot the range. They fire
            // again on every drag event while the mouse stays past the limit.
            if (clampedAngle != outAngle)
            {
                outAngle = clampedAngle;

                if (outAngle == minAngle)
                {
                    onMinAngle.Invoke();
                }
                else if (outAngle == maxAngle)
                {
                    onMaxAngle.Invoke();
                }
            }
        }
    }
    private void UpdateAllVR(Hand hand)
    {
        ComputeAngleVR(hand);
        UpdateLinearMapping();
        UpdateGameObject();
    }
    private bool IsValidGrab(Hand hand)
    {
        // A grab with either grip or pinch counts.
        return hand.IsGrabbingWithType(GrabTypes.Grip) || hand.IsGrabbingWithType(GrabTypes.Pinch);
    }

    void HandHoverUpdate(Hand hand)
    {
        //determine if we're being vr grabbed and on
        if (IsValidGrab(hand) && !dragging)
        {
            Vector3 relativeOrthogonal = new Vector3();
            // Picks the component after the rotation axis as a reference direction perpendicular
            // to it: X gives Y, Y gives Z, Z gives X.
            int i1 = ((int)axisOfRotation + 1) % 3;
            relativeOrthogonal[i1] = 1.0f;
            originalRotation = transform.rotation;
            // Puts the reference direction into world space, using the object's rotation at grab
            // time.
            relativeOrthogonal = originalRotation * relativeOrthogonal;

            // Stored inverted so that ComputeAngleVR can map world directions back into the
            // object's grab-time frame.
            originalRotation = Quaternion.Inverse(originalRotation);


            relativeHandOrthoVector = hand.transform.InverseTransformDirection(relativeOrthogonal);
            rotatingHand = hand;
            dragging = true;
            startAngle = outAngle;
            // Locks hover on this interactable so that moving the hand off the collider does not
            // end the grab.
            hand.HoverLock(GetComponent<Interactable>());
        }
        else if (!IsValidGrab(hand) && hand == rotatingHand && dragging)
        { //let go
            // Released only by the same hand that started the grab.
            hand.HoverUnlock(GetComponent<Interactable>());
            dragging = false;
            rotatingHand = null;
        }

        //if we're being held
        if (dragging && rotatingHand == hand && IsValidGrab(hand) && hand.hoveringInteractable == GetComponent<Interactable>())
        {
            UpdateAllVR(hand);
        }


    }

    /// <summary>
    /// Ends the drag without calling HoverUnlock, because the grab was already released or the
    /// hover was lost.
    /// </summary>
    void OnHandHoverEnd(Hand hand)
    {
        if (dragging && hand == rotatingHand)
        {

            dragging = false;
            rotatingHand = null;
        }
    }
    void ComputeAngleVR(Hand hand)
    {
        // Turns the stored hand-space direction with the hand's current pose, then brings it back
        // into the object's grab-time frame.
        Vector3 ourorth = originalRotation * hand.transform.TransformDirection(relativeHandOrthoVector);
        int i1 = ((int)axisOfRotation + 1) % 3;
        int i2 = (i1 + 1) % 3;
        // Measures the direction's angle in the plane perpendicular to the axis. With the X axis,
        // i1 is Y and i2 is Z, so a direction of (0, 1, 0) gives 0 and (0, 0, 1) gives 90 degrees.
        // The result spans -180 to 180, so a hand turn past half a revolution wraps.
        float ang = Mathf.Atan2(ourorth[i2], ourorth[i1]);
        ang *= Mathf.Rad2Deg;

        outAngle = startAngle + ang;

        if (limited)
        {
            float clampedAngle = Mathf.Clamp(outAngle, minAngle, maxAngle);

            if (clampedAngle != outAngle)
            {
                outAngle = clampedAngle;

                if (outAngle == minAngle)
                {
                    onMinAngle.Invoke();
                }
                else if (outAngle == maxAngle)
                {
                    onMaxAngle.Invoke();
                }
            }
        }
    }


    public void OnBeginDrag(PointerEventData eventData)
    {
        startingMousePos = Input.mousePosition;
        // Both values are captured here so that OnDrag measures the total offset from this point,
        // not per-event deltas.
        startAngle = outAngle;
    }

    public void OnDrag(PointerEventData data)
    {
        UpdateAllNonVR();
        // Set here rather than in OnBeginDrag, so Update can still drive the angle from the
        // mapping until the first drag event.
        dragging = true;
    }

    public void OnEndDrag(PointerEventData data)
    {
        dragging = false;
    }


    public void OnPointerDown(PointerEventData data)
    {
        pointerDown.Invoke();
    }

    public void OnPointerUp(PointerEventData data)
    {
        pointerUp.Invoke();
    }


    //-------------------------------------------------
    void Update()
    {
        if (limited && !dragging)
        {
            // When limited and not dragging, the mapping drives the angle; for example, value 0.25
            // with a range of -45 to 45 gives -22.5.
            outAngle = Mathf.Lerp(minAngle, maxAngle, linearMapping.value);
            UpdateGameObject();

        }
    }
}
