/*
 * In LateUpdate, moves this transform toward the target's position plus a local offset, and toward
 * its rotation and scale, by per-frame fractions. Each axis and each Euler component can be
 * followed or left alone.
 */
using UnityEngine;

public class FollowObject : MonoBehaviour
{
	public Transform target;

	public Vector3 offsetLocal;

	/// <summary>
	/// 1 snaps to the target each frame; 0.5 closes half the remaining gap per frame, so the result
	/// depends on frame rate.
	/// </summary>
	public float percentage = 1f;

	public float rotationPercentage = 1f;

	public Quaternion rotationLocal = Quaternion.identity;

	public bool position = true;

	public bool rotation = true;

	public bool scale = true;

	public bool followX = true;

	public bool followY = true;

	public bool followZ = true;

	public bool yaw = true;

	public bool pitch = true;

	public bool roll = true;

	public void SetTarget(Transform newTarget)
	{
		target = newTarget;
	}

	private void LateUpdate()
	{
		if ((bool)target)
		{
			if (position)
			{
				// The Vector3 becomes a Vector4 with w = 0, so the offset is rotated and scaled by
				// the target but not translated.
				Vector3 vector = target.localToWorldMatrix * offsetLocal;
				base.transform.position = new Vector3(followX ? Mathf.Lerp(base.transform.position.x, target.transform.position.x + vector.x, percentage) : base.transform.position.x, followY ? Mathf.Lerp(base.transform.position.y, target.transform.position.y + vector.y, percentage) : base.transform.position.y, followZ ? Mathf.Lerp(base.transform.position.z, target.transform.position.z + vector.z, percentage) : base.transform.position.z);
			}
			if (rotation)
			{
				Vector3 eulerAngles = base.transform.rotation.eulerAngles;
				Vector3 eulerAngles2 = (target.transform.rotation * rotationLocal).eulerAngles;
				// LerpAngle on each Euler component takes the shorter way around 360 degrees.
				base.transform.rotation = Quaternion.Euler(pitch ? Mathf.LerpAngle(eulerAngles.x, eulerAngles2.x, rotationPercentage) : eulerAngles.x, yaw ? Mathf.LerpAngle(eulerAngles.y, eulerAngles2.y, rotationPercentage) : eulerAngles.y, roll ? Mathf.LerpAngle(eulerAngles.z, eulerAngles2.z, rotationPercentage) : eulerAngles.z);
			}
			if (scale)
			{
				// The target's world scale is copied into local scale, so the two scales match
				// only when this object's parent is unscaled.
				base.transform.localScale = Vector3.Lerp(base.transform.localScale, target.transform.lossyScale, percentage);
			}
		}
	}
}
