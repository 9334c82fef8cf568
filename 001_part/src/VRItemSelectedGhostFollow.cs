using UnityEngine;

/// <summary>
/// Flies a ghost from where it was dropped to target (plus targetOffset in the target's space) over
/// totalTime seconds, then keeps it there. The path is a straight blend bent by two curves over
/// normalised time: heightDisplacement lifts it (times heightDisplacementMultiplier) and
/// planarDisplacement sets how far along the way it is.
/// </summary>
public class VRItemSelectedGhostFollow : MonoBehaviour
{
    public Transform target;
    public Vector3 targetOffset;
    public AnimationCurve heightDisplacement;
    public float heightDisplacementMultiplier;
    public AnimationCurve planarDisplacement;
    public float totalTime;

    private float startTime;
    private Vector3 startPosition;

    public void ResetStartTime()
    {
        startTime = Time.time;
        startPosition = transform.position;
    }

    private void LateUpdate()
    {
        if (target == null)
        {
            return;
        }
        Vector3 end = target.TransformPoint(targetOffset);
        float t = totalTime > 0 ? Mathf.Clamp01((Time.time - startTime) / totalTime) : 1f;
        float along = planarDisplacement != null ? planarDisplacement.Evaluate(t) : t;
        float lift = heightDisplacement != null ? heightDisplacement.Evaluate(t) * heightDisplacementMultiplier : 0f;
        transform.position = Vector3.LerpUnclamped(startPosition, end, along) + Vector3.up * lift;
    }
}
