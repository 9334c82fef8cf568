/*
 * Stores a pupil Transform and a radius, set through the Unity inspector.
 */
using UnityEngine;

public class EyeballController : MonoBehaviour
{
    [Tooltip("Normal axis should be y")]
    public Transform pupil;
    public float radius;
}
