/*
 * Shows targetRenderer only while the horizontal distance to target lies strictly between
 * minDistance and maxDistance. For example, 10 units with limits 5 and 20 compares 100 against 25
 * and 400, so the renderer is shown.
 */
using UnityEngine;

public class DistanceLoD : MonoBehaviour
{
    public Transform target;
    public float minDistance;
    public float maxDistance;
    public Renderer targetRenderer;

    /// <summary>
    /// The squared limits are computed on the first Update, so later changes to minDistance or
    /// maxDistance are not picked up.
    /// </summary>
    private float minDistanceSqr = -1;
    private float maxDistanceSqr = -1;

    private void Update()
    {
        if (minDistanceSqr < 0)
        {
            minDistanceSqr = minDistance * minDistance;
        }

        if (maxDistanceSqr < 0)
        {
            maxDistanceSqr = maxDistance * maxDistance;
        }

        Vector3 targetPoint = new Vector3(target.position.x, 0, target.position.z);
        Vector3 ourXZ = new Vector3(transform.position.x, 0, transform.position.z);
        float sqrDist = (targetPoint - ourXZ).sqrMagnitude;
        if (sqrDist > minDistanceSqr && sqrDist < maxDistanceSqr)
        {
            targetRenderer.enabled = true;
        }
        else
        {
            targetRenderer.enabled = false;
        }
    }
}
