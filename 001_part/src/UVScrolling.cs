/*
 * Moves a RawImage's UV rect origin along direction, scaled by a curve sampled over an interval in
 * seconds that repeats.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RawImage))]
public class UVScrolling : MonoBehaviour
{
    private RawImage image;

    public AnimationCurve multiplierCurve;
    public Vector2 direction;
    public float interval;

    private void Start()
    {
        image = GetComponent<RawImage>();
    }

    private void Update()
    {
        Rect r = image.uvRect;
        // Repeat wraps time into 0..1 for each interval. With interval 2 at time 3, the curve is
        // read at 0.5.
        float curveValue = multiplierCurve.Evaluate(Mathf.Repeat(Time.time/interval,1));
        r.x = curveValue*direction.x;
        r.y = curveValue*direction.y;
        image.uvRect = r;
    }
}
