using UnityEngine;

/// <summary>
/// A physics object the flat-screen player can pick up and carry. size is its radius, used to hold
/// it far enough in front of the camera.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class Grabbable : MonoBehaviour
{
    public float size = 0.5f;
}
