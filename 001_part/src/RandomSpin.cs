using UnityEngine;

/// <summary>
/// Turns the object at speed degrees per second about an axis that drifts towards a new random
/// axis, vectorChangeSpeed radians per second, so the spin wanders instead of repeating.
/// </summary>
public class RandomSpin : MonoBehaviour
{
    public float speed;
    public float vectorChangeSpeed;

    private Vector3 currentAxis;
    private Vector3 targetAxis;

    private void Awake()
    {
        currentAxis = Random.onUnitSphere;
        targetAxis = Random.onUnitSphere;
    }

    private void Update()
    {
        currentAxis = Vector3.RotateTowards(currentAxis, targetAxis, vectorChangeSpeed * Time.deltaTime, 0f).normalized;
        // A new target is picked once the axis has nearly reached the old one.
        if (Vector3.Angle(currentAxis, targetAxis) < 1f)
        {
            targetAxis = Random.onUnitSphere;
        }
        transform.Rotate(currentAxis, speed * Time.deltaTime, Space.World);
    }

    /// <summary>
    /// Gives other the same speeds, axes and rotation, so a copy keeps turning exactly as this one
    /// did.
    /// </summary>
    public void CopyStateTo(RandomSpin other)
    {
        other.speed = speed;
        other.vectorChangeSpeed = vectorChangeSpeed;
        other.currentAxis = currentAxis;
        other.targetAxis = targetAxis;
        other.transform.rotation = transform.rotation;
    }
}
