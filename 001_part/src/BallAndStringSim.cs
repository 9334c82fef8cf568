/*
 * Moves this transform like a ball on a string hanging from anchorTransform. Each LateUpdate
 * steers toward a point at distance length from the anchor and adds a fixed downward pull and
 * damping. It then clamps back to that distance, sets the string end and turns the ball toward the
 * anchor. An optional StringParent, found on this object or an ancestor, offsets the final
 * placement.
 */
using UnityEngine;

public class BallAndStringSim : MonoBehaviour, IKillOnParentChange
{
    private Vector3 velo;
    public Transform anchorTransform;
    public LineRenderer stringRenderer;
    public float length;
    private Vector3 lastPos;
    public float zeroModifier = 3;
    public float accelModifier;
    public float targetModifier;
    public float returnModifier;
    Transform stringParent;

    void Start()
    {
        lastPos = transform.position;
        velo = Vector3.zero;

        var parent = GetComponentInParent<StringParent>();
        if (parent != null)
        {
            stringParent = parent.transform;
        }
    }

    private void LateUpdate()
    {
        if (Time.deltaTime <= 0f)
        {
            return;
        }
        // calc force from fixed object.
        var targetPos = anchorTransform.position + (lastPos - anchorTransform.position).normalized * length;
        // Divides by deltaTime; zero-length frames are skipped above.
        var targetVelo = (targetPos - lastPos) / Time.deltaTime;

        var accel = targetVelo - velo;
        // Vertical steering is replaced by a fixed -18 per frame, not scaled by deltaTime.
        accel.y = -18f;
        velo += accel;
        velo *= 0.99f;
        var newPos = lastPos + velo * Time.deltaTime;
        // Projects back onto the sphere around the anchor: anchor at origin, length 2, newPos
        // (0,-3,0) gives (0,-2,0).
        newPos = anchorTransform.position + (newPos - anchorTransform.position).normalized * length;

        stringRenderer.SetPosition(1, anchorTransform.InverseTransformPoint(newPos));
        // Maps the ball's local down axis onto the direction from the ball to the anchor.
        var dir = Quaternion.FromToRotation(Vector3.down, anchorTransform.position - newPos);

        if (stringParent != null)
        {
            var invRot = Quaternion.Inverse(stringParent.localRotation);
            transform.SetPositionAndRotation(newPos - dir * invRot * stringParent.localPosition, dir * invRot);
        }
        else
        {
            transform.SetPositionAndRotation(newPos, dir);
        }

        lastPos = newPos;
        // The next frame starts from the steering velocity, not the damped velo computed above.
        velo = targetVelo;
    }
}
