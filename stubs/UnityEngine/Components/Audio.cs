// Stand-in for UnityEngine.AudioSource, AudioClip, AudioRolloffMode and UnityEngine.Audio.AudioMixer / AudioMixerGroup (Unity audio): nothing is heard; a source keeps what it plays and stops being "playing" when a non-looping clip's length has passed in unscaled time; a mixer keeps its parameters and groups.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        // Host-side (Unity's own call): a blank clip of lengthSamples / frequency seconds.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_Start, m_Offset, m_OneShotEnd = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Length => clip ? clip.length : 0f;
        float Position => (Time.unscaledTime - m_Start) * pitch;

        public bool isPlaying => (m_Playing && (loop || Position < Length)) || Time.unscaledTime < m_OneShotEnd;

        public float time
        {
            get
            {
                if (!m_Playing) return m_Offset;
                float p = Position;
                return loop && Length > 0f ? p % Length : Mathf.Min(p, Length);
            }
            set
            {
                m_Offset = value;
                if (m_Playing) m_Start = Time.unscaledTime - value / pitch;
            }
        }

        public void Play()
        {
            if (!clip) return;
            m_Playing = true;
            m_Start = Time.unscaledTime - m_Offset / pitch;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Offset = 0f;
            m_OneShotEnd = float.NegativeInfinity;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip) m_OneShotEnd = Mathf.Max(m_OneShotEnd, Time.unscaledTime + clip.length / pitch);
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
        internal string m_Path;
    }

    public sealed class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Parameters = new();
        readonly List<AudioMixerGroup> m_Groups = new();

        // Host-side: a mixer with groups given by their paths ("Master", "Master/Music", ...).
        public static AudioMixer Create(string name, params string[] groupPaths)
        {
            var mixer = new AudioMixer { name = name };
            foreach (var path in groupPaths)
                mixer.m_Groups.Add(new AudioMixerGroup { name = path.Substring(path.LastIndexOf('/') + 1), m_Path = path });
            return mixer;
        }

        /// <summary>
        /// Any name is stored and gives true here, unlike Unity, where SetFloat returns false for a
        /// name that is not an exposed parameter.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            m_Parameters[name] = value;
            return true;
        }

        /// <summary>
        /// A parameter reads as missing until SetFloat stores it, unlike Unity, where GetFloat
        /// returns an exposed parameter's value even if it was never set.
        /// </summary>
        public bool GetFloat(string name, out float value) => m_Parameters.TryGetValue(name, out value);

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            m_Groups.FindAll(g => string.IsNullOrEmpty(subPath) || g.m_Path.Contains(subPath)).ToArray();
    }
}
