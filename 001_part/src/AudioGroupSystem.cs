/*
 * Plays sound effects from AudioGroup assets through a shared system of pre-made 2D and 3D
 * sources, built on first use. One-shot and looping calls advance a cursor to the next slot in
 * their pool. Looping calls record their slot so later calls skip it, and return the slot index as
 * a handle; the matching End call frees that slot. 3D loops can fade in and out through coroutines
 * stored per slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Owns fixed pools of 2D and 3D sources that are reused round-robin; each pool skips sources
/// held by looping sounds.
/// </summary>
public class AudioGroupSystem : MonoBehaviour
{
    const int num2DSources = 25;
    const int num3DSources = 256;

    static AudioGroupSystem _3dFXSystem;
    /// <summary>
    /// Built on first access using the item database's mixer group. Unity's overloaded null check
    /// also rebuilds it if the stored component was destroyed.
    /// </summary>
    static public AudioGroupSystem fxSystem { 
        get {
            if (_3dFXSystem == null) {
                var fxGroup = ItemDatabase.singleton.fxGroup;
                _3dFXSystem = BuildSystem(num2DSources, num3DSources, fxGroup).GetComponent<AudioGroupSystem>();
            }
            return _3dFXSystem;
        }
    }

    /// <summary>
    /// Creates the root object with its AudioGroupSystem and child sources routed to one mixer
    /// group; spatialBlend 0 makes a source fully 2D and 1 makes it fully 3D.
    /// </summary>
    public static GameObject BuildSystem(int numSources2D, int numSources3D, AudioMixerGroup mixerGroup) {
        GameObject audioSystem = new GameObject("AudioSystem");
        AudioGroupSystem audioGroupSystem = audioSystem.AddComponent<AudioGroupSystem>();

        AudioSource[] fx2D = new AudioSource[numSources2D];
        for (int i = 0; i < numSources2D; i++) {
            GameObject newFXSource = new GameObject("AudioSource2D");
            newFXSource.transform.SetParent(audioSystem.transform, false);
            AudioSource fxSource = newFXSource.AddComponent<AudioSource>();
            fxSource.spatialBlend = 0;
            fxSource.outputAudioMixerGroup = mixerGroup;
            fx2D[i] = fxSource;
        }

        audioGroupSystem.fx2D = fx2D;
     
        AudioSource[] fx3D = new AudioSource[numSources3D];
        // Coroutine slots are sized to the 3D pool only, because fades exist just for 3D loops.
        audioGroupSystem.loopingCoroutines = new Coroutine[numSources3D];
        for (int i = 0; i < numSources3D; i++) {
            GameObject newFXSource = new GameObject("AudioSource3D");
            newFXSource.transform.SetParent(audioSystem.transform, false);
            AudioSource fxSource = newFXSource.AddComponent<AudioSource>();
            fxSource.spatialBlend = 1;
            fxSource.outputAudioMixerGroup = mixerGroup;
            fx3D[i] = fxSource;
        }

        audioGroupSystem.fx3D = fx3D;

        return audioSystem;
    }

    public AudioSource[] fx3D;
    Coroutine[] loopingCoroutines;
    int fx3DIndex = 0;

    public AudioSource[] fx2D;
    int fx2Dindex = 0;

    /// <summary>
    /// pitch is a random spread around the group's multiplier: a multiplier of 1 with pitch 0.1
    /// gives 0.9 to 1.1.
    /// </summary>
    public void PlayFXGroup(AudioGroup group, Vector3 position, float delay = 0f, float volume = 1f, float pitch = 0f) {
        if (group == null) {
            return;
        }
        bool valid = group.clips.Length > 0;
        if (!valid) {
            return;
        }
        // Steps the cursor first and wraps, so 255 becomes 0 with 256 sources; after a full lap
        // that finds only looping slots, it returns without playing.
        int startIndex = fx3DIndex;
        do {
            fx3DIndex++;
            fx3DIndex %= fx3D.Length;
            if (fx3DIndex == startIndex) {
                return;
            }
        } while(looping3DIndices.Contains(fx3DIndex));

        fx3D[fx3DIndex].clip = group.clips[UnityEngine.Random.Range(0, group.clips.Length)];
        fx3D[fx3DIndex].loop = false;
        fx3D[fx3DIndex].volume = volume * group.volumeMultiplier;
        fx3D[fx3DIndex].pitch = group.pitchMultiplier + UnityEngine.Random.Range(-pitch, pitch);
        fx3D[fx3DIndex].minDistance = group.minDistance;
        // The group's maxDistance is not applied; the 3D range is fixed at 500.
        fx3D[fx3DIndex].maxDistance = 500;
        fx3D[fx3DIndex].transform.position = position;
        fx3D[fx3DIndex].PlayDelayed(delay);
    }

    /// <summary>
    /// In VR the sound plays positioned at the UI element; otherwise it plays through a 2D source.
    /// </summary>
    public void PlayUIFXGroup(AudioGroup group, Transform transform) {
        if (GlobalVREnabler.enabled) {
            PlayFXGroup(group, transform.position);
        }
        else {
            PlayFXGroup2D(group);
        }
    }

    /// <summary>
    /// One-shot 2D sound with the group's panning. The slot chosen may cut off a one-shot already
    /// playing there.
    /// </summary>
    public void PlayFXGroup2D(AudioGroup group, float delay = 0f, float volume = 1f) {
        if (group == null) {
            return;
        }
        bool valid = group.clips.Length > 0;
        if (!valid) {
            return;
        }
        if (!NextFree2DSlot()) {
            return;
        }
        fx2D[fx2Dindex].volume = volume * group.volumeMultiplier;
        fx2D[fx2Dindex].loop = false;
        fx2D[fx2Dindex].panStereo = group.panning;
        fx2D[fx2Dindex].pitch = group.pitchMultiplier;
        fx2D[fx2Dindex].clip = group.clips[UnityEngine.Random.Range(0, group.clips.Length)];
        fx2D[fx2Dindex].PlayDelayed(delay);
    }

    /// <summary>
    /// Returns the slot used as the handle for End2DFXGroupLooping, or -1 when nothing played,
    /// which that method ignores.
    /// </summary>
    public int PlayFXGroup2DLooping(AudioGroup group, float delay = 0f, float volume = 1f) {
        if (group == null) {
            return -1;
        }
        bool valid = group.clips.Length > 0;
        if (!valid) {
            return -1;
        }
        if (!NextFree2DSlot()) {
            return -1;
        }
        looping2DIndices.Add(fx2Dindex);
        fx2D[fx2Dindex].volume = volume * group.volumeMultiplier;
        fx2D[fx2Dindex].loop = true;
        fx2D[fx2Dindex].panStereo = group.panning;
        fx2D[fx2Dindex].clip = group.clips[UnityEngine.Random.Range(0, group.clips.Length)];
        fx2D[fx2Dindex].pitch = group.pitchMultiplier;
        fx2D[fx2Dindex].PlayDelayed(delay);
        return fx2Dindex;
    }

    readonly List<int> looping2DIndices = new List<int>();

    /// <summary>
    /// Advances fx2Dindex to the next 2D slot that no looping sound holds; false when all are held.
    /// </summary>
    bool NextFree2DSlot() {
        for (int tries = 0; tries < fx2D.Length; tries++) {
            fx2Dindex++;
            fx2Dindex %= fx2D.Length;
            if (!looping2DIndices.Contains(fx2Dindex)) {
                return true;
            }
        }
        return false;
    }

    readonly List<int> looping3DIndices = new List<int>();

    /// <summary>
    /// Like PlayFXGroup, but marks the slot as looping so one-shots skip it, and can start a
    /// fade-in whose coroutine is kept for EndFXGroupLooping.
    /// </summary>
    public int PlayFXGroupLooping(AudioGroup group, Vector3 position, float delay = 0f, float volume = 1f, float fadeIn = 0f) {
        int startIndex = fx3DIndex;
        if (group == null) {
            return -1;
        }
        bool valid = group.clips.Length > 0;
        if (!valid) {
            return -1;
        }
        do {
            fx3DIndex++;
            fx3DIndex %= fx3D.Length;
            if (fx3DIndex == startIndex) {
                return 0;
            }
        } while(looping3DIndices.Contains(fx3DIndex));
        
        looping3DIndices.Add(fx3DIndex);
        fx3D[fx3DIndex].clip = group.clips[UnityEngine.Random.Range(0, group.clips.Length)];
        fx3D[fx3DIndex].transform.position = position;
        fx3D[fx3DIndex].loop = true;
        fx3D[fx3DIndex].volume = volume * group.volumeMultiplier;
        fx3D[fx3DIndex].pitch = group.pitchMultiplier;
        fx3D[fx3DIndex].minDistance = group.minDistance;
        fx3D[fx3DIndex].maxDistance = 500;
        fx3D[fx3DIndex].PlayDelayed(delay);
        if (fadeIn > 0) {
            loopingCoroutines[fx3DIndex] = StartCoroutine(FadeInRoutine(fx3D[fx3DIndex], fadeIn));
        }
        return fx3DIndex;
    }

    IEnumerator FadeInRoutine(AudioSource source, float timeIn) {
        // The volume just set by PlayFXGroupLooping is read as the target before the first frame
        // overwrites it; with timeIn 2, half a second in the volume is a quarter of that target.
        float targetVolume = source.volume;
        float startTime = Time.time;
        float usingT = 0f;
        while (usingT < 1) {
            usingT = Mathf.Clamp01((Time.time - startTime) / timeIn);
            // Fades up to the volume the caller requested.
            source.volume = usingT * targetVolume;
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// The slot stays marked as looping until after Stop, so one-shots cannot take it mid-fade; its
    /// volume is left at zero, but every play call sets the volume again.
    /// </summary>
    IEnumerator FadeOutRoutine(AudioSource source, float timeOut, int index) {
        float startVolume = source.volume;
        float startTime = Time.time;
        float usingT = 0f;
        while (usingT < 1) {
            usingT = Mathf.Clamp01((Time.time - startTime) / timeOut);
            source.volume = (1 - usingT) * startVolume;
            yield return new WaitForEndOfFrame();
        }
        source.Stop();
        looping3DIndices.Remove(index);
    }

    /// <summary>
    /// Negative handles from failed looping calls are ignored; otherwise the slot is free for
    /// one-shots at once.
    /// </summary>
    public void End2DFXGroupLooping(int index) {
        if (index < 0) {
            return;
        }
        looping2DIndices.Remove(index);
        fx2D[index].Stop();
    }

    public void EndFXGroupLooping(int index, float fadeOut = 0f) {
        if (index < 0) {
            return;
        }
        // A running fade-in is stopped first so it does not keep raising the volume during the
        // fade-out.
        if (!(loopingCoroutines[index] is null)) {
            StopCoroutine(loopingCoroutines[index]);
        }
        loopingCoroutines[index] = null;
        if (fadeOut > 0) {
            loopingCoroutines[index] = StartCoroutine(FadeOutRoutine(fx3D[index], fadeOut, index));
        }
        else {
            // Without a fade, the slot is released and stopped immediately.
            looping3DIndices.Remove(index);
            fx3D[index].Stop();
        }
    }
}
