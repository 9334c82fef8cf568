/*
 * Records whether a hand is hovering, which hand it is and when the hover began. An end event from
 * a different hand leaves the state unchanged, and hoverTime keeps its last value.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class HoverMonitor : MonoBehaviour
{
	public bool hovering { get; private set; }

	public Hand hand { get; private set; }

	public float hoverTime { get; private set; }

	private void OnHandHoverBegin(Hand hand)
	{
		hovering = true;
		this.hand = hand;
		hoverTime = Time.time;
	}

	private void OnHandHoverEnd(Hand hand)
	{
		if (hand == this.hand)
		{
			hovering = false;
			this.hand = null;
		}
	}
}
