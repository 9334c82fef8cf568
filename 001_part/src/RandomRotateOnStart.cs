/*
 * Once at start, spins the object by a random angle about an axis given in its own local frame.
 */
using UnityEngine;

public class RandomRotateOnStart : MonoBehaviour {

    public Vector3 axis;
	// Use this for initialization
	private void Start () {
        // Multiplying by the current rotation turns the local axis into world space. Applying the
        // spin on the left rotates about that world axis.
        transform.rotation = Quaternion.AngleAxis(Random.Range(0f, 360f), transform.rotation * axis) * transform.rotation;
	}
}
