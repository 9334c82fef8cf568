/*
 * Plays an AudioGroup on the attached AudioSource. The group's pitch and volume are scaled by the
 * source's own values, which are captured once in Start, so repeated plays do not compound.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class AudioGroupPlayer : MonoBehaviour
{
    public AudioGroup group;
    public bool playOnStart;
    public bool loop;
    public float pitchVariance;

    public AudioSource source { get; private set; }

    float initialVolume;
    float initialPitch;

    void Start()
    {
        source = GetComponent<AudioSource>();
        
        initialPitch = source.pitch;
        initialVolume = source.volume;

        if (playOnStart) {
            PlayAudioGroup(group, loop);
        }
    }

    public void PlayAudio(AudioGroup group) {
        PlayAudioGroup(group);
    }

    public void PlayAudioGroup(AudioGroup group, bool loop = false) {
        // Nothing plays before Start has set source, or when the group is missing or has no clips.
        if (source != null
         && group != null
         && !(group.clips is null)
         && group.clips.Length > 0) {
            source.clip = group.clips[Random.Range(0, group.clips.Length)];
            source.loop = loop;
            // The random spread is added after scaling: a multiplier of 1.2, an initial pitch of 1
            // and a variance of 0.1 give a pitch from 1.1 to 1.3.
            source.pitch = (group.pitchMultiplier * initialPitch) + Random.Range(-pitchVariance, pitchVariance);
            source.volume = initialVolume * group.volumeMultiplier;
            source.minDistance = group.minDistance;
            source.maxDistance = group.maxDistance;
            source.Play();
        }
    }

    public void Play() {
        PlayAudioGroup(group, false);
    }
}
