/*
 * Tracks how much a pet has eaten, drains it over time and reports it as a happiness fraction. The
 * amount is restored from the hunger_eaten save key, defaulting to eatingMax.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(HungerParameters))]
public class Hunger : WorldObjectProperty, IUpdateRequester, IHappinessCategory
{
	public HungerParameters parameters;

	private PetBrain pet;

	[Debug]
	private float _eaten;

	private const string eatenKey = "hunger_eaten";

	public float eaten
	{
		get
		{
			return _eaten;
		}
		set
		{
			// The Hungry view toggle is only touched when the owner is a PetBrain with a current
			// subscription.
			if (pet != null && pet.GetCurrentSubscription() != null)
			{
				pet.SetToggle(PetViewer.ViewToggles.Hungry, _eaten < parameters.hungerBehaviorThreshold);
			}
			_eaten = value;
		}
	}

	public Hunger(ScriptableObject parameters)
	{
		this.parameters = parameters as HungerParameters;
	}

	public void SetHungry()
	{
		eaten = 0f;
	}

	public float CurrentHappinessPercentage()
	{
		if (parameters.happinessMin > 0f)
		{
			// For example, eaten 0.5 with happinessMin 1 gives 0.5; any value at or above
			// happinessMin caps at 1.
			return Mathf.Clamp01(eaten / parameters.happinessMin);
		}
		return 1f;
	}

	public override void OnBuild(Dictionary<string, object> data, WorldObject world)
	{
		pet = world as PetBrain;
		eaten = WorldObject.sGetDataOrDefault(data, "hunger_eaten", parameters.eatingMax);
	}

	public override void OnSave(Dictionary<string, object> data)
	{
		data["hunger_eaten"] = eaten;
	}

	public void Update(float dt)
	{
		// The per-minute rate is scaled by roughly 1/60 and by dt; 0.5 with dt 1 removes about
		// 0.0083, and the next line floors the result at zero.
		eaten -= parameters.hungerPerMinute * 0.01666f * dt;
		eaten = Mathf.Max(0f, eaten);
	}
}
