/*
 * Plays layered music by alternating between two banks of six audio sources. Each change schedules
 * the next bank to start at a DSP time and the current bank to end at that same time, then swaps
 * the banks. PlayArrangement switches in part 0 and starts a coroutine that, once per clip length,
 * schedules a randomly chosen part. Start must run before any playback, because it creates the
 * sources.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MusicManager : MonoBehaviour
{
	public GameObject sourcePrefab;
	public AudioSource[] currentSources;
	public AudioSource[] nextSources;

	public MusicArrangement currentArrangement;
	private MusicArrangementPart currentPart;

	/// <summary>
	/// Number of layers per bank; a part with more indices than this would run past the arrays.
	/// </summary>
	private const int SOURCE_COUNT = 6;

	private Coroutine queueRoutine;

	// Start is called before the first frame update
	void Start()
	{
		currentSources = new AudioSource[SOURCE_COUNT];
		nextSources = new AudioSource[SOURCE_COUNT];

		for (int i = 0; i < SOURCE_COUNT; i++)
		{
			GameObject current = Instantiate(sourcePrefab);
			current.transform.SetParent(transform, false);
			currentSources[i] = current.GetComponent<AudioSource>();

			GameObject next = Instantiate(sourcePrefab);
			next.transform.SetParent(transform, false);
			nextSources[i] = next.GetComponent<AudioSource>();
		}
	}

	public void PlayArrangement(MusicArrangement arrangement)
	{
		// Asking for the arrangement that is already playing does nothing.
		if (currentArrangement != arrangement)
		{
			currentArrangement = arrangement;
			ForcePlay(0);
			if (queueRoutine != null)
			{
				StopCoroutine(queueRoutine);
			}
			queueRoutine = StartCoroutine(QueueRoutine());
		}
	}

	public void Stop()
	{
		for (int i = 0; i < currentSources.Length; i++)
		{
			currentSources[i].Stop();
			nextSources[i].Stop();
		}
		if (queueRoutine != null)
		{
			StopCoroutine(queueRoutine);
		}
		currentArrangement = null;
	}

	public void ForcePlay(int index)
	{
		currentPart = currentArrangement.arrangements[index];

		// A 0.1 second lead keeps the scheduled time in the future, and ending the old bank at
		// that same instant gives a gapless switch.
		double clipTime = AudioSettings.dspTime + 0.1f;
		for (int i = 0; i < currentSources.Length; i++)
		{
			currentSources[i].SetScheduledEndTime(clipTime);
		}
		for (int i = 0; i < currentPart.partIndices.Length; i++)
		{
			nextSources[i].clip = currentArrangement.clips[currentPart.partIndices[i]];
			nextSources[i].PlayScheduled(clipTime);
		}

		// After the swap, currentSources holds the bank that was just scheduled.
		AudioSource[] temp = currentSources;
		currentSources = nextSources;
		nextSources = temp;
	}

	IEnumerator QueueRoutine()
	{
		// Every clip is treated as being as long as clip 0, which sets the loop period.
		float waitTime = currentArrangement.clips[0].length;
		while (true)
		{
			
			int index = Random.Range(0, currentArrangement.arrangements.Length);
			currentPart = currentArrangement.arrangements[index];

			// Schedules the next part for when the current clip finishes; e.g. length 8 at
			// position 7.9 gives now + 0.1.
			double clipTime = AudioSettings.dspTime + (waitTime - currentSources[0].time);
			for (int i = 0; i < currentSources.Length; i++)
			{
				currentSources[i].SetScheduledEndTime(clipTime);
			}
			for (int i = 0; i < currentPart.partIndices.Length; i++)
			{
				nextSources[i].clip = currentArrangement.clips[currentPart.partIndices[i]];
				nextSources[i].PlayScheduled(clipTime);
			}

			AudioSource[] temp = currentSources;
			currentSources = nextSources;
			nextSources = temp;

			yield return new WaitForSeconds(waitTime);
		}
	}
}
