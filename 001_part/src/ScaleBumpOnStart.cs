/*
 * Sets the transform's local scale from three per-axis curves, each sampled at the seconds elapsed
 * since Start. Once killTime has passed, the component removes itself.
 */
using UnityEngine;

public class ScaleBumpOnStart : MonoBehaviour
{
    public AnimationCurve xCurve;
    public AnimationCurve yCurve;
    public AnimationCurve zCurve;
    public float killTime;

    private float startTime;

    void Start()
    {
        startTime = Time.time;
    }

    void Update()
    {
        float t = Time.time - startTime;

        float x = xCurve.Evaluate(t);
        float y = yCurve.Evaluate(t);
        float z = zCurve.Evaluate(t);

        transform.localScale = new Vector3(x, y, z);

        if (t > killTime)
        {
            // Destroy takes effect after this frame's Update, so the reset on the next line still
            // runs and the object is left at unit scale.
            Destroy(this);
            transform.localScale = Vector3.one;
        }
    }
}
