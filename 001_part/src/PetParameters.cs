/*
 * Holds a pet's tuning values as a ScriptableObject asset, edited in the Unity inspector. Fields
 * are grouped under inspector headers for hunger, idle wandering, comfort, behavior, curiosity,
 * progression and vision, and only some of them have defaults set here.
 */
using UnityEngine;

public class PetParameters : ScriptableObject
{
	[Header("Hunger parameters")]
	public float midhungerTransition;
	public float hungerStateTransitionTime;

	[Header("Idle parameters")]
	public float idleWanderTime;
	public float idleWanderNextMoveTime;
	public float idleWanderSpeed;
	[Header("Comfort parameters")]
	public float pettingComfortMax;
	public float petboxComfortThreshold;
	[Header("Behavior Parameters")]
	public bool lickAction = false;
	[Header("Curiosity Parameters")]
	public float curiousDefaultDistance;
	public float runAwaySpeed;
	public float runAwayThreshold;
	public float runAwayDistance;

	[Header("Progression Parameters")]
	public ResearchNode[] unlocks;
	public int[] unlockNums;
	public int maxHungerStacks = 1;
	public float comfortCooldown = 20;
	public float foodComfortMultiplier = 1f;
	[Header("Vision Parameters")]
	public float visionDistance = 25f;
}
