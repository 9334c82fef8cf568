/*
 * Makes a frightened pet drop a random number of ink items around itself, with a cooldown between
 * bursts. Both Update and GetResponse call Ink when fear is above inkTriggerLevel and more than
 * inkingInterval seconds have passed since lastInk. The cooldown is saved as elapsed time rather
 * than an absolute time, so it carries over across a save and reload.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PetInkOnFearParameters : ScriptableObject
{
	[Header("Inking info")]
	[Tooltip("Item to ink when afraid")]
	public Item inkingItem;
	
	[Tooltip("Minimum # to ink")]
	public int inkMin;
	
	[Tooltip("Maximum # to ink")]
	public int inkMax;
	
	[Tooltip("Inking area")]
	public float inkingArea;
	
	[Header("Fear parameters")]
	[Tooltip("How much fear level a pet needs to trigger inking")]
	public float inkTriggerLevel = 5;
	
	[Tooltip("Minimum interval between inks")]
	public float inkingInterval = 30;
}

[DataDefinition(typeof(PetInkOnFearParameters))]
public class PetInkOnFear : WorldObjectProperty, IUpdateRequester, IFearResponse
{
	private PetInkOnFearParameters parameters;
	private PetBrain pet;
	private Fear fear;
    
    private const string lastInkKey = "InkOnFearLastInk";
	private float lastInk;
	
	public PetInkOnFear(ScriptableObject parameters)
	{
		this.parameters = parameters as PetInkOnFearParameters;
	}
	
	public override void OnBuild(Dictionary<string, object> save, WorldObject pet)
	{
		this.pet = pet as PetBrain;
		fear = pet.GetProperty<Fear>();
		if (save.ContainsKey(lastInkKey))
		{
			// The save holds seconds since the last ink, so lastInk is rebuilt against the current
			// manager time.
			lastInk = pet.manager.time - (float)save[lastInkKey];
		}
		else
		{
			// With no save, lastInk is one interval in the past; e.g. interval 30 at time 0 gives
			// 0 - (-30) = 30, not above 30, so inking is possible once time passes 0.
			lastInk = -parameters.inkingInterval;
		}
	}
	
	public override void OnSave(Dictionary<string, object> save)
	{
		save[lastInkKey] = pet.manager.time - lastInk;
	}
	
	public IEnumerator GetResponse(v3 pos)
	{
		if (fear.fear > parameters.inkTriggerLevel && pet.manager.time - lastInk > parameters.inkingInterval)
		{
			Ink();
		}
		// Does its work immediately and returns null instead of an enumerator.
		return null;
	}
	
	public void Update(float dt)
	{
		if (fear.fear > parameters.inkTriggerLevel && pet.manager.time - lastInk > parameters.inkingInterval)
		{
            Ink();
		}
	}

	public float GetPriority()
	{
		// A negative priority means this response is not an action that competes with the others.
		return -1;
	}

	private void Ink()
	{
		// Set first, so the cooldown starts even if zero items are spawned.
		lastInk = pet.manager.time;
	
		int numToInk = pet.manager.random.Next(parameters.inkMin, parameters.inkMax);
		for (int i = 0; i < numToInk; ++i)
		{
            float angle = pet.manager.NextFloat() * Mathf.PI * 2;
			// A random angle and a random fraction of inkingArea give a point within that radius
			// on the ground plane, which is then snapped to terrain height and tilted to the
			// terrain normal with a random yaw.
			v3 dir = pet.manager.NextFloat() * new v3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
			v3 pos = pet.GetPos() + dir * parameters.inkingArea;
			NoiseSample sample = TetraConstruct.HeightFuncSafeFull(pos);
			pos.y = sample.value;


			v3 newUp = v3.cross(new v3(1, sample.derivative.x, 0), new v3(0, -sample.derivative.y, -1));

			Quaternion newRot = Quaternion.FromToRotation(v3.up, newUp) * (Quaternion)quat.AngleAxis((float)(pet.manager.random.NextDouble() * Mathf.PI * 2), v3.up);

			var freeObject = pet.manager.AddNewFreeObject(parameters.inkingItem.type, pos, new quat(newRot));
			
			// Each item starts half a unit above the pet and is placed at the chosen ground point.
			freeObject.SetStartingPos(pet.GetPos() + v3.up * 0.5f);
		}
	}
}
