// Stand-in for the Unity engine's audio (UnityEngine, UnityEngine.Audio): AudioClip, AudioSource,
// AudioListener, AudioMixer and AudioMixerGroup. No sound is played; each keeps the values that the code sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip()
        {
        }

        public float length { get; private set; }

        /// <summary>A blank clip of lengthSamples / frequency seconds.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = lengthSamples / (float)frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        double playStart;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }

        /// <summary>From Play until Stop, or until a clip that does not loop has played through (in real time, at its pitch).</summary>
        public bool isPlaying => playing && clip != null
            && (loop || (Time.unscaledNow - playStart) * Mathf.Abs(pitch) < clip.length);

        public void Play()
        {
            playing = true;
            playStart = Time.unscaledNow;
        }

        public void Stop()
        {
            playing = false;
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            values[name] = value;
            return true;
        }

        /// <summary>False (and 0) for a parameter never set.</summary>
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        /// <summary>Settable here so that the host can make a group of a mixer.</summary>
        public AudioMixer audioMixer { get; set; }
    }
}
