/*
 * Holds a set of clips and playback settings. GetClip picks one clip at random. SetupAudioSource
 * applies that clip, the volume and the distance range to a source, then plays it.
 */
using System;
using UnityEngine;

public class AudioGroup : ScriptableObject
{
    public int id;
    public string title;
    public AudioClip[] clips;
    [Range(0, 1)]
    public float volumeMultiplier = 1;
    public bool needsChange = true;
    [Range(-1, 1)]
    public float panning = 0;
    [Range(1, 500)]
    public float minDistance = 1;
    [Range(1, 500)]
    public float maxDistance = 500;
    [Range(0.5f, 3)]
    public float pitchMultiplier = 1;

    public AudioClip GetClip() {
        if (clips.Length > 0) {
            // The integer Range excludes its maximum, so three clips give an index from 0 to 2.
            var index = UnityEngine.Random.Range(0, clips.Length);
            return clips[index];
        }
        return null;
    }

    public void SetupAudioSource(AudioSource target) {
        target.clip = GetClip();
        target.volume = volumeMultiplier;
        target.minDistance = minDistance;
        target.maxDistance = maxDistance;
        target.Play();
    }
}
