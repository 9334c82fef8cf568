/*
 * Animates the unbuilder's control panel. Each frame it tries to find the linked robot's view
 * until one is found, so the panel camera can look at it. It smooths the wheel spin and the
 * throttle lever toward the published wheel and throttle values. UpdateView only refreshes those
 * targets, and Update moves toward them.
 */
using UnityEngine;

public class UnbuilderViewer : FreeMovementNodeViewer
{
	private void Update()
	{
		ulong robotId;
		// The lookup repeats every frame until the robot's client subscription exists, then stops
		// while robot is set.
		if (this.subscription != null && this.robot == null && this.subscription.TryGetStructKey<ulong>("linkedDrivable", out robotId))
		{
			ViewSubscription clientSubscription = this.controller.GetClientSubscription(robotId);
			if (clientSubscription != null)
			{
				this.robot = clientSubscription.representing;
				this.controlPanel.targetLookPos = this.robot.transform;
				this.controlPanel.lookAtViewer = false;
			}
		}
		this.wheelDelta = Mathf.SmoothDamp(this.wheelDelta, this.targetWheelDelta, ref this.wheelAccel, this.wheelDeltaSmoothTime);
		// The wheel spins at a rate set by the smoothed delta rather than turning to a fixed
		// angle.
		this.wheelTransform.localRotation = this.wheelTransform.localRotation * Quaternion.AngleAxis(this.wheelDeltaMultiplier * this.wheelDelta * Time.deltaTime, this.wheelRotationVector);
		this.throttleValue = Mathf.SmoothDamp(this.throttleValue, this.targetThrottleValue, ref this.throttleAccel, this.throttleSmoothTime);
		// Maps throttle -1..1 to 0..1: -1 puts the lever at min, 0 at the midpoint and 1 at max.
		float t = this.throttleValue * 0.5f + 0.5f;
		this.throttleTransform.localPosition = Vector3.Lerp(this.throttleMinPos.localPosition, this.throttleMaxPos.localPosition, t);
	}

	public override void UpdateView()
	{
		base.UpdateView();
		this.subscription.TryGetStructKey<float>("unbuilder_wheelDelta", out this.targetWheelDelta);
		this.subscription.TryGetStructKey<float>("unbuilder_throttle", out this.targetThrottleValue);
	}

	public override void ResetView()
	{
		// Clearing the robot makes Update look it up again after the view is reused.
		this.robot = null;
	}

	[Header("Wheel Info")]
	public ManualControlPanelViewer controlPanel;

	[Header("Wheel Info")]
	public Transform wheelTransform;

	public Vector3 wheelRotationVector;

	public float wheelDeltaMultiplier;

	public float wheelDeltaSmoothTime;

	[Header("Throttle Info")]
	public Transform throttleTransform;

	public Transform throttleMinPos;

	public Transform throttleMaxPos;

	public float throttleSmoothTime;

	public const string SKEY_WheelDelta = "unbuilder_wheelDelta";

	public const string SKEY_ThrottleVal = "unbuilder_throttle";

	private GameObject robot;

	private float wheelAccel;

	private float wheelDelta;

	private float targetWheelDelta;

	private float targetThrottleValue;

	private float throttleAccel;

	private float throttleValue;
}
