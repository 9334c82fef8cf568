/*
 * Tuning for IndustrialPetter. Every time value is compared against the world manager's time, and
 * petCheckInterval sets how often the nearby-object buffer is refreshed.
 */
using UnityEngine;

public class IndustrialPetterParameters : ScriptableObject
{
	public float pettingInterval;

	public float pettingRange;

	[Tooltip("Time between pet action and actual pet interact calls")]
	public float pettingStartupTime;

	[Tooltip("Time between pet interact and idle animation")]
	public float pettingCooldownTime;

	[Header("Movement")]
	public float moveSpeed;

	public float turnSpeed;

	public float playerControlTimeout;

	[Header("Optimization parameters")]
	public float petCheckInterval;
}
