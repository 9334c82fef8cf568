/*
 * Draws a fence from its start and end points by placing the two end pieces and stretching and
 * rotating a middle piece between them. SetSubscription reads the points from the subscription,
 * and SetPositionManually can also be called directly with any two points.
 */
using UnityEngine;

public class FenceViewer : WorldObjectViewer
{
    public Transform fenceStart;

    public Transform fenceMiddle;

    public Transform fenceEnd;

    public const string StartPos = "fence_start";

    public const string EndPos = "fence_end";

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        if (subscription.TryGetStructKey("fence_start", out v3 value))
        {
            fenceStart.position = value;
        }
        if (subscription.TryGetStructKey("fence_end", out v3 value2))
        {
            fenceEnd.position = value2;
        }
        // Runs even when a key is missing, using whatever value the out variable then holds.
        SetPositionManually(value, value2);
    }

    public void SetPositionManually(Vector3 startPos, Vector3 endPos)
    {
        fenceStart.position = startPos;
        fenceEnd.position = endPos;
        // The middle piece sits halfway between the two ends.
        fenceMiddle.transform.position = Vector3.Lerp(fenceStart.position, fenceEnd.position, 0.5f);
        Vector3 vector = fenceEnd.position - fenceStart.position;
        // Sets the z scale to the distance between the ends; for example, a length of 5 gives a
        // scale of (1, 1, 5).
        fenceMiddle.transform.localScale = Vector3.one + Vector3.forward * (vector.magnitude - 1f);
        Quaternion rotation = Quaternion.LookRotation(vector);
        // All three pieces face along the start-to-end direction.
        fenceMiddle.transform.rotation = rotation;
        fenceStart.transform.rotation = rotation;
        fenceEnd.transform.rotation = rotation;
    }
}
