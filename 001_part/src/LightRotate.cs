/*
 * Spins the object one full turn about axis every dayInterval seconds.
 */
using UnityEngine;

public class LightRotate : MonoBehaviour
{
    public float dayInterval;
    public Vector3 axis;
    void Update()
    {
        transform.rotation *= Quaternion.AngleAxis(Time.deltaTime / (dayInterval) * 360, axis);
    }
}
