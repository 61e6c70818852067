/*
 * Plays the game's background music through one looping AudioSource for each kitchen clip plus a
 * single combat AudioSource, all created as children in Awake at volume zero. Switching music
 * never stops a source; it only fades volumes, so silent kitchen tracks keep their positions. Each
 * fade is a coroutine stored per source, and starting a new fade on a source stops the one it
 * replaces. The switch routines fade one side out, wait an optional realtime delay, then fade the
 * other side in, and a newer switch cancels a pending one. Fades and delays use unscaled time, so
 * they still run while Time.timeScale is zero.
 */
using UnityEngine;
using UnityEngine.Audio;
using MoreMountains.Tools;

namespace JalteRio.ChefKnight
{
    public class BackgroundMusicController : MMSingleton<BackgroundMusicController>
    {
        [Header("Tracks")]
        [SerializeField, Tooltip("Pool of kitchen tracks. Each clip gets its own muted looping source so its playhead keeps advancing even while another track is audible.")]
        private AudioClip[] _kitchenTracks;
        [SerializeField, Tooltip("One combat track per biome, ordered by biome index.")]
        private AudioClip[] _combatTracksByBiome;

        [Header("Playback")]
        [SerializeField] private AudioMixerGroup _musicAudioGroup;
        [SerializeField, Range(0f, 1f)] private float _targetVolume = 1f;
        [SerializeField, Min(0f)] private float _defaultFadeInDuration = 1f;
        [SerializeField, Min(0f)] private float _defaultFadeOutDuration = 1.5f;
        [SerializeField, Min(0f)] private float _defaultDelayBetweenFadeOutAndFadeIn = 0f;
        [SerializeField, Tooltip("When enabled, chooses a random kitchen track from the pool each time the kitchen music is prepared on return.")]
        private bool _randomizeKitchenTrackOnReturn = false;
        [SerializeField, Tooltip("When enabled, random kitchen picks cycle through every valid track once before any track can repeat.")]
        private bool _useUniqueKitchenRandomization = false;

        /// <summary>
        /// One source per entry in _kitchenTracks, at the same index; a null clip still gets a
        /// source, which never plays.
        /// </summary>
        private AudioSource[] _kitchenSources;
        private AudioSource _combatSource;
        /// <summary>
        /// The running fade for each kitchen source, indexed like _kitchenSources; FadeTo replaces
        /// an entry through its ref parameter.
        /// </summary>
        private Coroutine[] _kitchenFades;
        private Coroutine _combatFade;
        /// <summary>
        /// The pending switch routine; it is cleared only when the routine runs to its end.
        /// </summary>
        private Coroutine _switchFade;
        /// <summary>
        /// Index into both kitchen arrays of the track a fade-in raises. It is -1 when no slot
        /// holds a clip, and then a fade-in silences every kitchen source.
        /// </summary>
        private int _currentKitchenTrackIndex = -1;
        /// <summary>
        /// Stored with the clip so that a repeat request for the same biome keeps the playhead,
        /// while a new biome rewinds.
        /// </summary>
        private int _preparedCombatBiomeIndex = -1;
        /// <summary>
        /// Shuffled valid kitchen indices for the no-repeat mode; _uniqueKitchenTrackOrderIndex is
        /// the next entry to hand out, and reaching the end triggers a rebuild.
        /// </summary>
        private int[] _uniqueKitchenTrackOrder;
        private int _uniqueKitchenTrackOrderIndex;

        protected override void Awake()
        {
            base.Awake();

            // The sources must exist before PrepareKitchenMusic, which looks up its chosen source
            // in _kitchenSources.
            CreateKitchenSources();
            _combatSource = CreateMusicSource("Combat Music");
            PrepareKitchenMusic();
            // This only takes effect when the GameManager singleton and its biome selection
            // already exist; otherwise the combat source has no clip until a later prepare or
            // fade-in.
            PrepareCombatMusicForSelectedBiome();
        }

        private AudioSource CreateMusicSource(string sourceName)
        {
            var source = new GameObject(sourceName).AddComponent<AudioSource>();
            source.transform.SetParent(transform, false);
            source.outputAudioMixerGroup = _musicAudioGroup;
            source.playOnAwake = false;
            source.loop = true;
            source.volume = 0f;
            // Priority runs from 0 (highest) to 256, so 1 makes music one of the last voices
            // dropped when too many sources play.
            source.priority = 1;
            return source;
        }

        private void CreateKitchenSources()
        {
            int count = _kitchenTracks?.Length ?? 0;
            _kitchenSources = new AudioSource[count];
            _kitchenFades = new Coroutine[count];

            for (int i = 0; i < count; i++)
            {
                var source = CreateMusicSource($"Kitchen Music {i + 1}");
                if (_kitchenTracks != null)
                    source.clip = _kitchenTracks[i];

                _kitchenSources[i] = source;
                // Starting every kitchen source muted is what lets each track's playhead advance
                // while another track is audible.
                EnsurePlaying(source);
            }
        }

        public void PrepareKitchenMusic()
        {
            _currentKitchenTrackIndex = SelectKitchenTrackIndex();
            // Usually has no effect, because CreateKitchenSources already started the source; the
            // null returned for index -1 is ignored.
            EnsurePlaying(GetCurrentKitchenSource());
        }

        public void PrepareCombatMusicForSelectedBiome()
        {
            if (MMSingleton<GameManager>.HasInstance && MMSingleton<GameManager>.Instance.BiomeSelection)
            {
                PrepareCombatMusic(MMSingleton<GameManager>.Instance.BiomeSelection.SelectedBiome);
            }
        }

        public void PrepareCombatMusic(int biomeIndex)
        {
            AudioClip clip = GetCombatClip(biomeIndex);
            if (!clip)
                return;

            // Same biome and same clip: the track keeps playing from where it is instead of
            // restarting.
            if (_combatSource.clip == clip && _preparedCombatBiomeIndex == biomeIndex)
            {
                EnsurePlaying(_combatSource);
                return;
            }

            // A new biome starts its clip from the beginning. Two biomes that resolve to the same
            // fallback clip still count as different, so the clip rewinds.
            _preparedCombatBiomeIndex = biomeIndex;
            _combatSource.clip = clip;
            _combatSource.time = 0f;
            EnsurePlaying(_combatSource);
        }

        public void PrepareCombatMusicForRunStart()
        {
            PrepareCombatMusicForSelectedBiome();
        }

        public void PrepareKitchenMusicForReturn()
        {
            // With randomization off, the current kitchen track stays selected and resumes from
            // wherever its playhead has reached.
            if (_randomizeKitchenTrackOnReturn)
                PrepareKitchenMusic();
        }

        public void FadeInKitchenMusic()
        {
            FadeInKitchenMusic(_defaultFadeInDuration);
        }

        public void FadeInKitchenMusic(float duration)
        {
            FadeKitchenMusic(duration, true);
        }

        public void FadeOutKitchenMusic()
        {
            FadeOutKitchenMusic(_defaultFadeOutDuration);
        }

        public void FadeOutKitchenMusic(float duration)
        {
            FadeKitchenMusic(duration, false);
        }

        public void FadeInCombatMusic()
        {
            FadeInCombatMusic(_defaultFadeInDuration);
        }

        public void FadeInCombatMusic(float duration)
        {
            // Re-reads the selected biome first, so the fade-in uses that biome's track even if no
            // prepare call followed the selection.
            PrepareCombatMusicForSelectedBiome();
            FadeTo(_combatSource, ref _combatFade, _targetVolume, duration);
        }

        public void FadeOutCombatMusic()
        {
            FadeOutCombatMusic(_defaultFadeOutDuration);
        }

        public void FadeOutCombatMusic(float duration)
        {
            FadeTo(_combatSource, ref _combatFade, 0f, duration);
        }

        public void SwitchToKitchenMusic()
        {
            SwitchToKitchenMusic(_defaultDelayBetweenFadeOutAndFadeIn);
        }

        public void SwitchToKitchenMusic(float delayBetweenFadeOutAndFadeIn)
        {
            StartSwitchRoutine(SwitchToKitchenMusicRoutine(delayBetweenFadeOutAndFadeIn));
        }

        public void SwitchToCombatMusic()
        {
            SwitchToCombatMusic(_defaultDelayBetweenFadeOutAndFadeIn);
        }

        public void SwitchToCombatMusic(float delayBetweenFadeOutAndFadeIn)
        {
            StartSwitchRoutine(SwitchToCombatMusicRoutine(delayBetweenFadeOutAndFadeIn));
        }

        private void StartSwitchRoutine(System.Collections.IEnumerator routine)
        {
            // Stopping the earlier switch keeps its delayed fade-in from firing later and bringing
            // back the music this switch is leaving.
            if (_switchFade != null)
                StopCoroutine(_switchFade);

            _switchFade = StartCoroutine(routine);
        }

        private System.Collections.IEnumerator SwitchToKitchenMusicRoutine(float delayBetweenFadeOutAndFadeIn)
        {
            // The track is chosen before any fade. Both fades use the default durations; only the
            // delay comes from the caller.
            PrepareKitchenMusicForReturn();

            FadeOutCombatMusic();

            yield return WaitForSwitchDelay(delayBetweenFadeOutAndFadeIn);

            FadeInKitchenMusic();
            _switchFade = null;
        }

        private System.Collections.IEnumerator SwitchToCombatMusicRoutine(float delayBetweenFadeOutAndFadeIn)
        {
            PrepareCombatMusicForSelectedBiome();

            FadeOutKitchenMusic();

            yield return WaitForSwitchDelay(delayBetweenFadeOutAndFadeIn);

            FadeInCombatMusic();
            _switchFade = null;
        }

        private static System.Collections.IEnumerator WaitForSwitchDelay(float delay)
        {
            // A zero or negative delay skips the wait.
            if (delay > 0f)
                yield return new WaitForSecondsRealtime(delay);
        }

        private int SelectKitchenTrackIndex()
        {
            if (_kitchenTracks == null || _kitchenTracks.Length == 0)
                return -1;

            // Fixed choice: index 0, or the first slot holding a clip when slot 0 is empty.
            if (!_randomizeKitchenTrackOnReturn || _kitchenTracks.Length == 1)
            {
                return IsValidKitchenTrackIndex(0) ? 0 : FindFirstValidKitchenTrackIndex();
            }

            if (_useUniqueKitchenRandomization)
                return SelectUniqueKitchenTrackIndex();

            int randomIndex = Random.Range(0, _kitchenTracks.Length);
            // Random.Range with ints excludes its upper bound. An immediate repeat is avoided by
            // stepping forward once: with 3 tracks and current 1, a roll of 1 becomes 2.
            if (randomIndex == _currentKitchenTrackIndex)
                randomIndex = (randomIndex + 1) % _kitchenTracks.Length;

            // Scans forward with wraparound for a slot holding a clip. In the example above, an
            // empty slot 2 moves the pick to 0; if 0 is empty as well, the scan lands back on 1.
            for (int offset = 0; offset < _kitchenTracks.Length; offset++)
            {
                int candidate = (randomIndex + offset) % _kitchenTracks.Length;
                if (IsValidKitchenTrackIndex(candidate))
                    return candidate;
            }

            return -1;
        }

        private int SelectUniqueKitchenTrackIndex()
        {
            // A fresh order is built on first use and again once every entry has been handed out.
            if (_uniqueKitchenTrackOrder == null || _uniqueKitchenTrackOrderIndex >= _uniqueKitchenTrackOrder.Length)
                BuildUniqueKitchenTrackOrder();

            if (_uniqueKitchenTrackOrder == null || _uniqueKitchenTrackOrder.Length == 0)
                return -1;

            // Returns the current entry and advances the cursor for the next call.
            return _uniqueKitchenTrackOrder[_uniqueKitchenTrackOrderIndex++];
        }

        private void BuildUniqueKitchenTrackOrder()
        {
            // The order holds only slots with clips, so empty slots are never picked.
            int validCount = CountValidKitchenTracks();
            _uniqueKitchenTrackOrder = new int[validCount];
            _uniqueKitchenTrackOrderIndex = 0;

            int writeIndex = 0;
            for (int i = 0; i < _kitchenTracks.Length; i++)
            {
                if (IsValidKitchenTrackIndex(i))
                    _uniqueKitchenTrackOrder[writeIndex++] = i;
            }

            Shuffle(_uniqueKitchenTrackOrder);

            // A new cycle must not open with the track just heard, so that entry is swapped to the
            // end: [2,0,1] with current 2 becomes [1,0,2]. With a single valid track the order is
            // left alone.
            if (_uniqueKitchenTrackOrder.Length > 1 && _uniqueKitchenTrackOrder[0] == _currentKitchenTrackIndex)
            {
                (_uniqueKitchenTrackOrder[0], _uniqueKitchenTrackOrder[_uniqueKitchenTrackOrder.Length - 1]) =
                    (_uniqueKitchenTrackOrder[_uniqueKitchenTrackOrder.Length - 1], _uniqueKitchenTrackOrder[0]);
            }
        }

        private int CountValidKitchenTracks()
        {
            int count = 0;
            for (int i = 0; i < _kitchenTracks.Length; i++)
            {
                if (IsValidKitchenTrackIndex(i))
                    count++;
            }

            return count;
        }

        private static void Shuffle(int[] values)
        {
            // Fisher–Yates: each position, from the end down, swaps with a random position at or
            // below it. The exclusive bound i + 1 lets an element stay in place.
            for (int i = values.Length - 1; i > 0; i--)
            {
                int swapIndex = Random.Range(0, i + 1);
                (values[i], values[swapIndex]) = (values[swapIndex], values[i]);
            }
        }

        private int FindFirstValidKitchenTrackIndex()
        {
            for (int i = 0; i < _kitchenTracks.Length; i++)
            {
                if (IsValidKitchenTrackIndex(i))
                    return i;
            }

            return -1;
        }

        private bool IsValidKitchenTrackIndex(int index)
        {
            // Uses Unity's object truth test, so an unassigned or destroyed clip counts as
            // invalid.
            return _kitchenTracks != null
                && index >= 0
                && index < _kitchenTracks.Length
                && _kitchenTracks[index];
        }

        private AudioSource GetCurrentKitchenSource()
        {
            if (_kitchenSources == null || _currentKitchenTrackIndex < 0 || _currentKitchenTrackIndex >= _kitchenSources.Length)
                return null;

            return _kitchenSources[_currentKitchenTrackIndex];
        }

        private AudioClip GetCombatClip(int biomeIndex)
        {
            if (_combatTracksByBiome == null || _combatTracksByBiome.Length == 0)
                return null;

            // Indices outside the list clamp to the nearest end: with 4 tracks, -1 uses 0 and 7
            // uses 3.
            int clampedIndex = Mathf.Clamp(biomeIndex, 0, _combatTracksByBiome.Length - 1);
            // An empty slot falls back to the first biome's track. If that slot is empty too, the
            // result is null and PrepareCombatMusic does nothing.
            if (!_combatTracksByBiome[clampedIndex])
                return _combatTracksByBiome[0];

            return _combatTracksByBiome[clampedIndex];
        }

        private void FadeKitchenMusic(float duration, bool fadeInCurrentTrack)
        {
            if (_kitchenSources == null)
                return;

            for (int i = 0; i < _kitchenSources.Length; i++)
            {
                // A fade-in raises only the current track and pulls every other kitchen source to
                // zero. A fade-out sends all of them to zero.
                float targetVolume = fadeInCurrentTrack && i == _currentKitchenTrackIndex ? _targetVolume : 0f;
                FadeTo(_kitchenSources[i], ref _kitchenFades[i], targetVolume, duration);
            }
        }

        private void FadeTo(AudioSource source, ref Coroutine fade, float targetVolume, float duration)
        {
            // A source without a clip is left alone, and any fade already running on it keeps
            // going.
            if (!source || !source.clip)
                return;

            // The old fade is stopped so that two coroutines never write the same source's volume.
            if (fade != null)
                StopCoroutine(fade);

            EnsurePlaying(source);
            fade = StartCoroutine(FadeRoutine(source, targetVolume, duration));
        }

        private static void EnsurePlaying(AudioSource source)
        {
            if (source && source.clip && !source.isPlaying)
                source.Play();
        }

        private System.Collections.IEnumerator FadeRoutine(AudioSource source, float targetVolume, float duration)
        {
            // Starting from the live volume lets an interrupted fade carry on smoothly: going from
            // 0.4 to 0 over 1.5 s gives 0.2 after 0.75 s.
            float startVolume = source.volume;

            if (duration <= 0f)
            {
                source.volume = targetVolume;
            }
            else
            {
                float elapsed = 0f;
                while (elapsed < duration)
                {
                    // Unscaled delta time keeps fades moving while the game is paused through
                    // timeScale.
                    elapsed += Time.unscaledDeltaTime;
                    source.volume = Mathf.Lerp(startVolume, targetVolume, elapsed / duration);
                    yield return null;
                }
            }

            // Lands exactly on the target after the loop, because the last step usually overshoots
            // elapsed.
            source.volume = targetVolume;
        }

        public void StopAll()
        {
            // Sources are muted but not stopped, so later fade-ins resume at their advanced
            // positions.
            if (_switchFade != null)
                StopCoroutine(_switchFade);
            if (_combatFade != null)
                StopCoroutine(_combatFade);

            foreach (Coroutine fade in _kitchenFades)
            {
                if (fade != null)
                    StopCoroutine(fade);
            }

            if (_kitchenSources != null)
            {
                foreach (AudioSource source in _kitchenSources)
                {
                    if (source)
                        source.volume = 0f;
                }
            }

            if (_combatSource)
                _combatSource.volume = 0f;
        }
    }
}
