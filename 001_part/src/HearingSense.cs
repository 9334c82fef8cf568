/*
 * Keeps a short memory of up to six heard sounds per world object, with type, volume, position and
 * time held in parallel arrays indexed by slot. AddSound overwrites the quietest slot when the new
 * sound is louder, then notifies every IHearingRequester property on the same object. Update
 * periodically empties slots older than the memory time, and HeardSound scans the stored types.
 * OnBuild must run before AddSound or Update, because both read the owning object's manager.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(HearingSenseParameters))]
public class HearingSense : WorldObjectProperty, IUpdateRequester
{
	public enum SoundType
	{
		None,
		Whistle
	}

	private HearingSenseParameters parameters;

	private const int arraySize = 6;

	private WorldObject ourObject;

	private SoundType[] heard;

	private float[] volumes;

	private v3[] positions;

	private float[] timeHeard;

	private float lastCheck;

	public HearingSense(ScriptableObject parameters)
	{
		this.parameters = parameters as HearingSenseParameters;
		heard = new SoundType[6];
		volumes = new float[6];
		timeHeard = new float[6];
		positions = new v3[6];
	}

	public override void OnSave(Dictionary<string, object> data)
	{
	}

	public override void OnBuild(Dictionary<string, object> data, WorldObject world)
	{
		ourObject = world;
	}

	public void Update(float dt)
	{
		float time = ourObject.manager.time;
		// Expiry runs at most once every 0.6 time units rather than on every update.
		if (!(time > lastCheck + 0.6f))
		{
			return;
		}
		for (int i = 0; i < 6; i++)
		{
			if (ourObject.manager.time > parameters.hearingMemoryTime + timeHeard[i])
			{
				volumes[i] = 0f;
				heard[i] = SoundType.None;
			}
		}
		lastCheck = time;
	}

	public bool HeardSound(SoundType type)
	{
		for (int i = 0; i < 6; i++)
		{
			if (type == heard[i])
			{
				return true;
			}
		}
		return false;
	}

	public void AddSound(SoundType type, v3 pos, float volume)
	{
		int quietestIndex = 0;
		float quietestVolume = volumes[0];
		for (int i = 1; i < 6; i++)
		{
			if (volumes[i] < quietestVolume)
			{
				quietestVolume = volumes[i];
				quietestIndex = i;
			}
		}
		// A sound no louder than the quietest remembered one is dropped, so on a tie the older
		// entry is kept.
		if (!(volume > quietestVolume))
		{
			return;
		}
		volumes[quietestIndex] = volume;
		heard[quietestIndex] = type;
		timeHeard[quietestIndex] = ourObject.manager.time;
		positions[quietestIndex] = pos;
		for (int j = 0; j < ourObject.properties.Count; j++)
		{
			if (ourObject.properties[j] is IHearingRequester hearingRequester)
			{
				hearingRequester.NewSoundHeard(type, pos, volume);
			}
		}
	}
}
