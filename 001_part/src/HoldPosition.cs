/*
 * Pins the object's local position and rotation to their values at Start by re-applying them in
 * every LateUpdate, which undoes changes made earlier in the frame.
 */
using UnityEngine;

public class HoldPosition : MonoBehaviour
{
	private Vector3 pos;

	private Quaternion rot;

	private void Start()
	{
		pos = base.transform.localPosition;
		rot = base.transform.localRotation;
	}

	private void LateUpdate()
	{
		base.transform.localPosition = pos;
		base.transform.localRotation = rot;
	}
}
