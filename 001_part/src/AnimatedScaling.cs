/*
 * Animates the object's local scale between a contracted and an expanded size. Start snaps to the
 * contracted size. Expand or Contract records the start time, the current scale and the chosen
 * curve and duration. Update then interpolates toward the target each frame, and does nothing
 * until one of them has been called.
 */
using UnityEngine;

public class AnimatedScaling : MonoBehaviour
{
    [Header("Expand")]
    public Vector3 expandedSize;
    public AnimationCurve expandCurve;
    public float expandTime;
    [Header("Contract")]
    public Vector3 contractedSize;
    public AnimationCurve contractCurve;
    public float contractTime;
    float startTime;
    Vector3 startSize;
    Vector3 targetSize;
    AnimationCurve targetCurve;
    float targetTime;

    void Start()
    {
        transform.localScale = contractedSize;
    }

    public void Expand(bool resetSize = false) {
        startTime = Time.time;
        startSize = resetSize ? contractedSize : transform.localScale;
        targetSize = expandedSize;
        targetCurve = expandCurve;
        targetTime = expandTime;
    }

    public void Contract() {
        startTime = Time.time;
        startSize = transform.localScale;
        targetSize = contractedSize;
        targetCurve = contractCurve;
        targetTime = contractTime;
    }

    void Update() {
        if (!(targetCurve is null)) {
            // Elapsed time is divided by the duration, so 0.25 s into a 0.5 s expand evaluates the
            // curve at 0.5; Vector3.Lerp clamps whatever the curve returns to the 0 to 1 range.
            float usingT = targetCurve.Evaluate((Time.time - startTime) / targetTime);
            transform.localScale = Vector3.Lerp(startSize, targetSize, usingT);
        }
    }
}
