/*
 * Turns the petter's published subscription keys into visuals. A rise in the last-petted time
 * fires onPet, a change in drive state fires onDrive or onStopDrive, and the Walking animator flag
 * follows moving while driven.
 */
using UnityEngine;
using UnityEngine.Events;

public class IndustrialPetterViewer : WorldObjectViewer
{
	[Header("Visuals")]
	public UnityEvent onDrive;

	public UnityEvent onStopDrive;

	public UnityEvent onPet;

	public Animator animator;

	private bool clientDriving;

	private float prevPetted;

	public override void SetSubscription(ViewSubscription subscription)
	{
		base.SetSubscription(subscription);
		// Registering for view updates and then calling UpdateView once applies the current state
		// immediately.
		subscription.RequestViewUpdate(this);
		UpdateView();
	}

	public override void UpdateView()
	{
		base.UpdateView();
		if (subscription.TryGetStructKey<float>("industrialPetter_lastPetted", out var lastPetted) && lastPetted > prevPetted)
		{
			prevPetted = lastPetted;
			onPet.Invoke();
		}
		if (subscription.TryGetStructKey<bool>("industrialPetter_playerDriven", out var driven))
		{
			if (driven && !clientDriving)
			{
				onDrive.Invoke();
			}
			if (clientDriving && !driven)
			{
				onStopDrive.Invoke();
			}
			clientDriving = driven;
			// If the moving key is absent, moving is false and Walking is cleared.
			subscription.TryGetStructKey<bool>("industrialPetter_playerMoving", out var moving);
			animator.SetBool("Walking", moving && clientDriving);
		}
	}
}
