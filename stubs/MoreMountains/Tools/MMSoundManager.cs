// Stand-in for MoreMountains.Tools MMSoundManager and MMSoundManagerSoundPlayEvent (Feel): the sound manager plays triggered clips on its pooled AudioSources and keeps the latest sound of each source.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace MoreMountains.Tools
{
    public class MMSoundManager : MMPersistentSingleton<MMSoundManager>
    {
        public enum MMSoundManagerTracks { Sfx }

        readonly List<MMSoundManagerSound> _sounds = new();

        // Host-side read: the latest sound of each of the manager's audio sources (a source is reused once it stops playing).
        public IReadOnlyList<MMSoundManagerSound> Sounds => _sounds;

        internal void PlaySound(AudioClip clip, Vector3 location, bool loop, float volume, AudioSource recycleAudioSource, AudioMixerGroup audioGroup, float pitch, int priority)
        {
            if (!clip) return;
            int index = _sounds.FindIndex(s => recycleAudioSource ? s.Source == recycleAudioSource : s.Source && !s.Source.isPlaying);
            var source = recycleAudioSource;
            if (!source && index >= 0) source = _sounds[index].Source;
            if (!source)
            {
                var go = new GameObject("MMAudioSourcePool_" + _sounds.Count);
                go.transform.SetParent(transform);
                source = go.AddComponent<AudioSource>();
            }
            source.transform.position = location;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.loop = loop;
            source.priority = priority;
            source.outputAudioMixerGroup = audioGroup;
            source.Play();
            var sound = new MMSoundManagerSound { Source = source };
            if (index >= 0) _sounds[index] = sound; else _sounds.Add(sound);
        }
    }

    public struct MMSoundManagerSound
    {
        public AudioSource Source;
    }

    public struct MMSoundManagerPlayOptions
    {
        public MMSoundManager.MMSoundManagerTracks MmSoundManagerTrack;
        public float Volume;
        public AudioMixerGroup AudioGroup;
        public float Pitch;
    }

    public class MMTweenType { }

    // Triggering plays the clip on the scene's sound manager, when one is there and enabled.
    public struct MMSoundManagerSoundPlayEvent
    {
        /// <summary>
        /// This stub passes on only the clip, location, loop, volume, recycled source, mixer group,
        /// pitch and priority, and ignores the track, ID, fade, persistence, pan, spatial blend,
        /// solo, bypass, distance and attach settings, which Feel's sound manager applies.
        /// </summary>
        public static void Trigger(AudioClip audioClip, MMSoundManager.MMSoundManagerTracks track, Vector3 location,
            bool loop = false, float volume = 1f, int ID = 0, bool fade = false, float fadeInitialVolume = 0f, float fadeDuration = 1f,
            MMTweenType fadeTween = null, bool persistent = false, AudioSource recycleAudioSource = null, AudioMixerGroup audioGroup = null,
            float pitch = 1f, float panStereo = 0f, float spatialBlend = 0f, bool soloSingleTrack = false, bool soloAllTracks = false,
            bool autoUnSoloOnEnd = false, bool bypassEffects = false, bool bypassListenerEffects = false, bool bypassReverbZones = false,
            int priority = 128, float reverbZoneMix = 1f, float dopplerLevel = 1f, int spread = 0, AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic,
            float minDistance = 1f, float maxDistance = 500f, Transform attachToTransform = null)
            => Play(audioClip, location, loop, volume, recycleAudioSource, audioGroup, pitch, priority);

        public static void Trigger(AudioClip audioClip, MMSoundManager.MMSoundManagerTracks track, Vector3 position, bool loop, float volume,
            MMSoundManagerPlayOptions? mmSoundManagerPlayOptions, MMTweenType mmTweenType, bool bypassEffects, float reverbZoneMix,
            AudioSource audioSource, AudioMixerGroup audioGroup, float pitch)
            => Play(audioClip, position, loop, volume, audioSource, audioGroup, pitch, 128);

        public static void Trigger(AudioClip audioClip, MMSoundManagerPlayOptions options)
            => Play(audioClip, Vector3.zero, false, options.Volume, null, options.AudioGroup, options.Pitch, 128);

        static void Play(AudioClip clip, Vector3 location, bool loop, float volume, AudioSource recycleAudioSource, AudioMixerGroup audioGroup, float pitch, int priority)
        {
            if (MMSoundManager.HasInstance && MMSoundManager.Current.isActiveAndEnabled)
                MMSoundManager.Current.PlaySound(clip, location, loop, volume, recycleAudioSource, audioGroup, pitch, priority);
        }
    }
}
