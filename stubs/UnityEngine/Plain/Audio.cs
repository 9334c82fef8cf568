// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AudioSettings, UnityEngine.Audio's AudioMixer
// and AudioMixerGroup): they keep the values set on them and play no sound.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds: samples / frequency.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A blank clip of that many samples (the way placeholders are made).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public static class AudioSettings
    {
        /// <summary>Seconds of unscaled game time (the audio clock follows the player loop's clock).</summary>
        public static double dspTime => Time.unscaledTime;
    }

    /// <summary>
    /// isPlaying is true from Play/PlayDelayed/PlayScheduled until Stop or Pause, or until AudioSettings.dspTime
    /// reaches a time given to SetScheduledEndTime; clips do not run out on their own.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        bool m_Playing, m_Paused;
        double m_End = double.PositiveInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => m_Playing && AudioSettings.dspTime < m_End;

        public void Play() { m_Playing = true; m_Paused = false; m_End = double.PositiveInfinity; }
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        public void SetScheduledEndTime(double time) => m_End = time;
        public void Stop() { m_Playing = false; m_Paused = false; }
        public void Pause() { if (m_Playing) { m_Playing = false; m_Paused = true; } }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>SetFloat keeps the value and GetFloat returns it. Stand-in only: a public constructor, for placeholders.</summary>
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { m_Values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Values.TryGetValue(name, out value);
    }

    /// <summary>Stand-in only: audioMixer is settable, for placeholders.</summary>
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
