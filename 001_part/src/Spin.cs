using UnityEngine;

/// <summary>
/// Spins the object about its forward axis at speed degrees per second. With a target set, it
/// slows and lands on that angle; ClearTarget sets it spinning freely again.
/// </summary>
public class Spin : MonoBehaviour
{
    public float speed = 720f;
    public float landingSpeed = 360f;
    public Vector3 axis = Vector3.forward;

    private bool hasTarget;
    private float targetAngle;
    private float angle;

    public void SetTarget(float angle)
    {
        hasTarget = true;
        targetAngle = angle;
    }

    public void ClearTarget()
    {
        hasTarget = false;
    }

    private void Update()
    {
        if (hasTarget)
        {
            angle = Mathf.MoveTowardsAngle(angle, targetAngle, landingSpeed * Time.deltaTime);
        }
        else
        {
            angle = Mathf.Repeat(angle + speed * Time.deltaTime, 360f);
        }
        transform.localRotation = Quaternion.AngleAxis(angle, axis);
    }
}
