/*
 * Inspector-tunable hunger rates and thresholds read by Hunger, with the defaults shown.
 */
using UnityEngine;

public class HungerParameters : ScriptableObject
{
	public float hungerPerMinute = 0.5f;

	public float hungerBehaviorThreshold = 1f;

	public float eatingMax = 2f;

	public float happinessMin = 1f;

	public float hungerSatedPerEat = 1f;
}
