/*
 * Invokes onClick on volume entry or a direct Click call.
 */
using UnityEngine;
using UnityEngine.Events;

public class WorldButton : VRInteractable
{
	public UnityEvent onClick;

	public override void OnEnterVolume()
	{
		Click();
	}

	public void Click()
	{
		onClick.Invoke();
	}
}
