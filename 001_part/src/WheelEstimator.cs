/*
 * Spins each wheel from the distance it moved since the last frame, keeping its own accumulated
 * local rotation.
 */
using UnityEngine;

public class WheelEstimator : MonoBehaviour
{
	/// <summary>
	/// Wheels, normals and multipliers are read at the same index, so each array needs at least
	/// wheels.Length entries.
	/// </summary>
	public Transform[] wheels;
	public Vector3[] normals;
	private Quaternion[] lastRot;
	private Vector3[] lastPos;
	public float[] multipliers;

	private void Start()
	{
		lastPos = new Vector3[wheels.Length];
		lastRot = new Quaternion[wheels.Length];
		for (var i = 0; i < wheels.Length; i++)
		{
			lastPos[i] = wheels[i].transform.position;
			lastRot[i] = wheels[i].transform.localRotation;
		}
	}

	private void LateUpdate()
	{
		for (var i = 0; i < wheels.Length; i++)
		{
			var posDelta = wheels[i].transform.position - lastPos[i];
			var wheelNormal = wheels[i].transform.TransformDirection(normals[i]);
			// Only movement across the axis turns the wheel, and the sign flips the spin when
			// travel reverses.
			var slip = Vector3.ProjectOnPlane(posDelta, wheelNormal);
			var sign = Mathf.Sign(Vector3.Dot(Vector3.Cross(posDelta, Vector3.down), wheelNormal));
			lastRot[i] *= Quaternion.AngleAxis(sign * multipliers[i] * slip.magnitude, normals[i]);
			wheels[i].localRotation = lastRot[i];
			lastPos[i] = wheels[i].transform.position;
		}
	}
}
