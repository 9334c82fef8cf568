using UnityEngine;

/// <summary>
/// Each frame casts a ray from origin along its forward axis and puts this object where the ray
/// hits, or maxDistance along the ray when nothing is hit.
/// </summary>
public class RaycastPositioner : MonoBehaviour
{
    public Transform origin;
    public float maxDistance = 10f;
    public LayerMask mask = ~0;

    private void LateUpdate()
    {
        if (origin == null)
        {
            return;
        }
        Ray ray = new Ray(origin.position, origin.forward);
        if (Physics.Raycast(ray, out RaycastHit hit, maxDistance, mask))
        {
            transform.position = hit.point;
        }
        else
        {
            transform.position = ray.GetPoint(maxDistance);
        }
    }
}
