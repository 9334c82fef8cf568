/*
 * Tuning values read by the robot: pickup reach and intervals, vision range and interval, movement
 * speed and range, return and unload timing, beep scariness and manual-driving response.
 */
using UnityEngine;

public class UnbuilderRobotParameters : ScriptableObject
{
	public UnbuilderRobotParameters()
	{
	}

	[Header("Pickup Info")]
	public float pickupRadius;

	public float pickupForwardDistance;

	public float pickupCheckInterval;

	public float pickupChoiceInterval;

	[Header("Vision info")]
	public float visionDistance;

	public float visionInterval;

	[Header("Movement info")]
	public float moveSpeed;

	public float maxDistance;

	public float turnRate;

	[Header("Behavior")]
	public float returnToBaseInterval;

	public float unloadingTime;

	/// <summary>
	/// Sets both the robot crate's capacity and the per-item unload interval.
	/// </summary>
	public int maxInventory;

	[Header("Beeping")]
	public float beepScariness;

	/// <summary>
	/// Seconds that a beep keeps the robot scary.
	/// </summary>
	public float scarinessTime = 1f;

	[Header("Player driving")]
	public float returnToAutomationAfterDrivingTimeout;

	public float manualTurnRate;
}
