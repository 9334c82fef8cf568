/*
 * Uses physics forces to keep a rigidbody near the player's head: it pushes horizontally toward a
 * point offset from the head, springs toward a set height, and turns so its forward points away
 * from the head, or toward it when flipped. It switches itself off once close enough or when
 * grabbed, and distances scale with the target's local scale. Inject must supply the head
 * transform before Start and FixedUpdate use it.
 */
using UnityEngine;
using Zenject;
using Valve.VR.InteractionSystem;



[RequireComponent(typeof(Rigidbody))]
public class PhysicsTowardsTransform : MonoBehaviour
{
    Transform target;
    Transform headTarget;
    public float force;
    public float torque;

    public float targetDistance;

    public float targetYOffset;

    public float maxDistance;
    public float minRotationTrackDistance;
    public float disableDistance; 

    private Rigidbody rb;

    private Vector3 targetOffset;

    bool headTargetFlipped = false;
    bool flipRotationFinished = true;

    [Inject]
    public void Inject(PlayerHeadTransform playerHead){
        this.headTarget = playerHead.transform;
        this.target = playerHead.transform;
    }

    void Start()
    {
        RecalculateTarget();
    }

    void OnAttachedToHand(Hand hand){
        // A disabled component gets no FixedUpdate, so the object stops being pulled while held.
        enabled = false;
    }

    private void OnEnable() {
        Debug.Log("Enabled!");
    }

    void FixedUpdate()
    {
        if(rb == null)
        {
            rb = GetComponent<Rigidbody>();
        }

        if(!rb.isKinematic){
        Vector3 dif = (headTarget.position - transform.position);
        RecalculateTarget();
        //stop forward force if too close
        if (dif.magnitude > maxDistance * target.localScale.x)
        {
            Vector3 forward = (headTarget.position + targetOffset - transform.position).normalized * force;
            //remove up forces
            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            rb.AddForce(forward * target.localScale.x * 1);
        }

        //move towards target's height
        float verticalForce = (target.position.y + targetYOffset * target.localScale.y - transform.position.y) * force;
        rb.AddForce(verticalForce * Vector3.up * target.localScale.y);

        //turn to face head no matter what, lock y-axis
        Vector3 direction = transform.position - headTarget.position;
        if(headTargetFlipped)
            direction = -direction;
        float distance = direction.magnitude;

        if (!flipRotationFinished || distance > minRotationTrackDistance * target.localScale.x) //rotation consistently flips when going backwards (especially when starting to approach from behind), so don't if the head just flipped 
        {
            Quaternion lookRot = Quaternion.LookRotation(direction, headTargetFlipped ? -Vector3.up : Vector3.up);
            if (Quaternion.Angle(transform.rotation, lookRot) < 5f)
                flipRotationFinished = true;
            // While a flip is unfinished the turn runs 5.4 times faster, and the flip counts as
            // finished once within 5 degrees of the look rotation.
            var time = flipRotationFinished ? torque : torque * 5.4f;
            rb.MoveRotation(Quaternion.Slerp(transform.rotation, lookRot, time * Time.fixedDeltaTime));
        }
        if (distance < disableDistance * target.localScale.x)
            this.enabled = false;
        }
    }

    private void RecalculateTarget()
    {
        Vector3 dif = (headTarget.position - transform.position);
        // The offset is only recomputed when farther than maxDistance; it puts the goal
        // targetDistance past the head along the flat line from this object to the head, raised by
        // targetYOffset.
        if (dif.sqrMagnitude > maxDistance * maxDistance)
        {
            Vector3 flattenedDif = Vector3.ProjectOnPlane(dif, Vector3.up);
            targetOffset = ((Vector3.up * target.localScale.y * targetYOffset) + (flattenedDif.normalized * targetDistance));
        }
    }

    /// <summary>
    /// Stores the current height above the target in units of its y scale, so the vertical force
    /// then holds this height; 1.8 with the target at 1.5 and scale 1 gives 0.3.
    /// </summary>
    public void ResetY(){ targetYOffset = (transform.position.y - target.position.y) / this.target.localScale.y; }
    public void ResetRotationFlip(){ headTargetFlipped = false; flipRotationFinished = false; }
	public void FlipRotation() { headTargetFlipped = !headTargetFlipped; flipRotationFinished = false; }
}
