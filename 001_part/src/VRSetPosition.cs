/*
 * Places the object at vrPosition on Start when SteamVR is enabled, otherwise at normalPosition.
 */
using UnityEngine;
using Valve.VR;

public class VRSetPosition : MonoBehaviour
{
	public Vector3 normalPosition;
	public Vector3 vrPosition;

	public void Start()
    {
		if (SteamVR.enabled)
			transform.position = vrPosition;
		else
			transform.position = normalPosition;
    }
}
