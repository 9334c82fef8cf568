/*
 * Moves the object away from the position it had at Start by the curve's value times delta. Time
 * is counted in periods since Start, and ResetRoot re-bases on the current position.
 */
using UnityEngine;

public class LoopingCurveMovement : MonoBehaviour
{
    public AnimationCurve movement;
    public float period;
    public Vector3 delta;
    Vector3 root;
    float startTime;

    void Start()
    {
        root = transform.position;
        startTime = Time.time;
    }

    public void ResetRoot()
    {
        root = transform.position;
    }

    void Update()
    {
        float t = (Time.time - startTime) / period;
        transform.position = root + movement.Evaluate(t) * delta;
    }
}
