/*
 * Plays feedback players when a linked component takes damage, is about to die, dies or, for an
 * enemy, respawns, and can hide its sprites after death. Awake records each sprite renderer under
 * the visual root with its enabled state, finds the damage feedback and fills in missing sprite
 * targets on the two death players. It then subscribes to whichever events the linked component's
 * type offers, and OnDestroy removes the same subscriptions. When hiding is on, the about-to-die
 * handler waits out the longer death player plus an extra delay, then disables the cached
 * renderers. Enabling, respawn and cleanup return them to their recorded states.
 */
using System.Collections;
using JalteRio.ChefKnight.Visuals;
using MoreMountains.Feedbacks;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    // Hooks a specific IDamageable up to feedbacks.
    public class BindDamageableFeedbacks : MonoBehaviour
    {
        /// <summary>
        /// Linked component; its type decides which events are subscribed, so a behaviour that
        /// implements none of the interfaces gets no callbacks.
        /// </summary>
        [SerializeField] private MonoBehaviour _damageable;
        [SerializeField] private DamageTakenFeedback _onDamagedFeedback;
        [SerializeField] private MMF_Player _onAboutToDie;
        [SerializeField] private MMF_Player _onDeathFeedback;
        /// <summary>
        /// Root used for finding sprite targets, for the renderers hidden on death and for the
        /// transform reset on cleanup; when empty, the linked component's transform and then this
        /// object's transform stand in.
        /// </summary>
        [SerializeField] private Transform _mmfAnimateAbleParent;
        [SerializeField] private bool _hideVisualsAfterDeathFeedback;
        /// <summary>
        /// Added to the death feedback duration before hiding; it is the whole delay when no death
        /// player is set.
        /// </summary>
        [SerializeField, Min(0f)] private float _hideVisualsExtraDelay;

        /// <summary>
        /// Parallel arrays: entry i of the states holds whether renderer i was enabled at caching
        /// time, so restoring never turns on a renderer that started off.
        /// </summary>
        private SpriteRenderer[] _deathVisualSpriteRenderers;
        private bool[] _deathVisualInitialStates;
        /// <summary>
        /// Handle of the pending hide, null when none is running; kept so a new death or a disable
        /// can stop it.
        /// </summary>
        private Coroutine _hideVisualsRoutine;

        void Awake()
        {
            // Cached first so the OnEnable that follows Awake has renderers and states to restore.
            CacheDeathVisualSpriteRenderers();
            ResolveDamageTakenFeedback();
            AutoBindSpriteRendererFeedbacks(_onAboutToDie);
            AutoBindSpriteRendererFeedbacks(_onDeathFeedback);

            // With no linked component the feedbacks are still prepared, but no events will
            // trigger them.
            if (!_damageable)
            {
                return;
            }

            if (_damageable is IDamageable damageable)
            {
                damageable.DamageTaken += OnDamageTaken;
            }

            if (_damageable is IKillable killable)
            {
                killable.AboutToDie += OnAboutToDie;
                killable.OnDeath += OnDeath;
            }

            if (_damageable is BasicEnemy enemy)
            {
                enemy.OnSpawn += OnSpawn;
            }
        }

        void OnEnable()
        {
            // Re-enables renderers hidden by an earlier death, for example when the object is
            // reactivated.
            RestoreDeathVisuals();
        }

        void OnDisable()
        {
            // Stops a pending hide so it cannot disable sprites after this object comes back.
            CancelHideVisualsRoutine();
        }

        void OnDestroy()
        {
            if (!_damageable)
            {
                return;
            }

            if (_damageable is IDamageable damageable)
            {
                damageable.DamageTaken -= OnDamageTaken;
            }

            if (_damageable is IKillable killable)
            {
                killable.AboutToDie -= OnAboutToDie;
                killable.OnDeath -= OnDeath;
            }

            if (_damageable is BasicEnemy enemy)
            {
                enemy.OnSpawn -= OnSpawn;
            }
        }

        protected virtual void OnSpawn()
        {
            // A respawned enemy gets its visuals reset the same way as dungeon cleanup.
            ResetVisualStateForDungeonCleanup();
        }

        /// <summary>
        /// Undoes the death and damage effects: both players are stopped and set back to their
        /// initial values, the damage feedback is reset, renderers return to their recorded states,
        /// and the animate root's local position, rotation and scale go back to zero, identity and
        /// one.
        /// </summary>
        public virtual void ResetVisualStateForDungeonCleanup()
        {
            ResetFeedbackPlayer(_onAboutToDie);
            ResetFeedbackPlayer(_onDeathFeedback);

            if (_onDamagedFeedback)
            {
                _onDamagedFeedback.ResetFeedbackState();
            }

            RestoreDeathVisuals();

            Transform animateParent = ResolveAnimateableParent();
            if (!animateParent)
            {
                return;
            }

            animateParent.localPosition = Vector3.zero;
            animateParent.localRotation = Quaternion.identity;
            animateParent.localScale = Vector3.one;
        }

        protected virtual void OnAboutToDie()
        {
            if (_onAboutToDie)
            {
                _onAboutToDie.PlayFeedbacks();
            }

            // Hiding is scheduled here rather than in OnDeath, and its delay also covers the death
            // player's duration.
            StartHideVisualsAfterDeathFeedback();
        }

        protected virtual void OnDeath(IKillable killable)
        {
            if (_onDeathFeedback)
            {
                _onDeathFeedback.PlayFeedbacks();
            }
        }

        protected virtual void OnDamageTaken(DamageTakenEvent damageTakenEvent)
        {
            // No damage feedback at full health or at zero and below; for example current 0 of max
            // 100 is left to the death feedbacks, and an event that leaves current at 100 of 100
            // plays nothing.
            if (Mathf.Approximately(damageTakenEvent.current, damageTakenEvent.max) || damageTakenEvent.current <= 0)
            {
                return;
            }

            DamageTakenFeedback feedback = ResolveDamageTakenFeedback();
            if (feedback)
            {
                feedback.PlayFeedbacks();
            }
        }

        /// <summary>
        /// Search order: the serialized field, the linked component's object, its children
        /// including inactive ones, this object, then this object's children. The result is stored
        /// in the field, so once found later calls return at once; a failed search stores null and
        /// runs again on the next call.
        /// </summary>
        private DamageTakenFeedback ResolveDamageTakenFeedback()
        {
            if (_onDamagedFeedback)
            {
                return _onDamagedFeedback;
            }

            if (_damageable is Component damageableComponent)
            {
                _onDamagedFeedback = damageableComponent.GetComponent<DamageTakenFeedback>();
                if (_onDamagedFeedback)
                {
                    return _onDamagedFeedback;
                }

                _onDamagedFeedback = damageableComponent.GetComponentInChildren<DamageTakenFeedback>(true);
                if (_onDamagedFeedback)
                {
                    return _onDamagedFeedback;
                }
            }

            _onDamagedFeedback = GetComponent<DamageTakenFeedback>();
            if (_onDamagedFeedback)
            {
                return _onDamagedFeedback;
            }

            _onDamagedFeedback = GetComponentInChildren<DamageTakenFeedback>(true);
            return _onDamagedFeedback;
        }
        
        private Transform ResolveAnimateableParent()
        {
            if (_mmfAnimateAbleParent)
            {
                return _mmfAnimateAbleParent;
            }

            if (_damageable is Component damageableComponent)
            {
                return damageableComponent.transform;
            }

            return transform;
        }

        /// <summary>
        /// Gives each sprite-renderer feedback that has no bound renderer a target, found once and
        /// shared by all of them; feedbacks that already have one are left as they are. The
        /// player's cache is refreshed only when a binding was added.
        /// </summary>
        private void AutoBindSpriteRendererFeedbacks(MMF_Player feedbackPlayer)
        {
            if (!feedbackPlayer)
            {
                return;
            }

            System.Collections.Generic.List<MMF_SpriteRenderer> feedbacks = feedbackPlayer.GetFeedbacksOfType<MMF_SpriteRenderer>();
            if (feedbacks == null || feedbacks.Count == 0)
            {
                return;
            }

            SpriteRenderer resolvedTarget = null;
            bool boundAnyTarget = false;

            for (int i = 0; i < feedbacks.Count; i++)
            {
                MMF_SpriteRenderer feedback = feedbacks[i];
                if (feedback == null || feedback.BoundSpriteRenderer)
                {
                    continue;
                }

                // The search is deferred until an unbound feedback turns up, so fully bound
                // players cost no lookup.
                if (!resolvedTarget)
                {
                    resolvedTarget = ResolveFeedbackSpriteRenderer(feedbackPlayer.transform);
                }

                if (!resolvedTarget)
                {
                    continue;
                }

                feedback.BoundSpriteRenderer = resolvedTarget;
                boundAnyTarget = true;
            }

            if (boundAnyTarget)
            {
                feedbackPlayer.RefreshCache();
            }
        }

        /// <summary>
        /// Tries the animate root, the linked component, the feedback player's own transform and
        /// finally this object, returning the first renderer found or null.
        /// </summary>
        private SpriteRenderer ResolveFeedbackSpriteRenderer(Transform feedbackTransform)
        {
            if (TryGetPreferredSpriteRenderer(_mmfAnimateAbleParent, out SpriteRenderer spriteRenderer))
            {
                return spriteRenderer;
            }

            if (_damageable is Component damageableComponent &&
                TryGetPreferredSpriteRenderer(damageableComponent.transform, out spriteRenderer))
            {
                return spriteRenderer;
            }

            if (TryGetPreferredSpriteRenderer(feedbackTransform, out spriteRenderer))
            {
                return spriteRenderer;
            }

            TryGetPreferredSpriteRenderer(transform, out spriteRenderer);
            return spriteRenderer;
        }

        /// <summary>
        /// Prefers a renderer on the root itself, then the first enabled one below it, inactive
        /// children included, and falls back to the first disabled one; for example children [off,
        /// on] yield the second.
        /// </summary>
        private static bool TryGetPreferredSpriteRenderer(Transform root, out SpriteRenderer spriteRenderer)
        {
            spriteRenderer = null;
            if (!root)
            {
                return false;
            }

            if (root.TryGetComponent(out spriteRenderer))
            {
                return true;
            }

            SpriteRenderer[] spriteRenderers = root.GetComponentsInChildren<SpriteRenderer>(true);
            if (spriteRenderers == null || spriteRenderers.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                if (!spriteRenderers[i] || !spriteRenderers[i].enabled)
                {
                    continue;
                }

                spriteRenderer = spriteRenderers[i];
                return true;
            }

            spriteRenderer = spriteRenderers[0];
            // Unity's object-to-bool conversion reports whether the fallback renderer still
            // exists.
            return spriteRenderer;
        }

        private void CacheDeathVisualSpriteRenderers()
        {
            Transform root = ResolveDeathVisualRoot();
            if (!root)
            {
                _deathVisualSpriteRenderers = null;
                _deathVisualInitialStates = null;
                return;
            }

            // Inactive children are included, so renderers under disabled objects are also
            // captured and later toggled.
            _deathVisualSpriteRenderers = root.GetComponentsInChildren<SpriteRenderer>(true);
            _deathVisualInitialStates = new bool[_deathVisualSpriteRenderers.Length];

            for (int i = 0; i < _deathVisualSpriteRenderers.Length; i++)
            {
                // A destroyed entry is recorded as disabled, so it is never turned back on.
                _deathVisualInitialStates[i] = _deathVisualSpriteRenderers[i] && _deathVisualSpriteRenderers[i].enabled;
            }
        }

        /// <summary>
        /// Same order as ResolveAnimateableParent, so the hidden sprites sit under the root that
        /// cleanup resets.
        /// </summary>
        private Transform ResolveDeathVisualRoot()
        {
            if (_mmfAnimateAbleParent)
            {
                return _mmfAnimateAbleParent;
            }

            if (_damageable is Component damageableComponent)
            {
                return damageableComponent.transform;
            }

            return transform;
        }

        private void StartHideVisualsAfterDeathFeedback()
        {
            if (!_hideVisualsAfterDeathFeedback)
            {
                return;
            }

            // Duration plus the extra delay, never less than the extra delay alone; for example
            // players lasting 0.8 s and 1.2 s with an extra 0.3 s give 1.5 s.
            float delay = Mathf.Max(_hideVisualsExtraDelay, GetDeathFeedbackDuration() + _hideVisualsExtraDelay);
            // An earlier pending hide is dropped so only the newest schedule fires.
            CancelHideVisualsRoutine();

            // Unity cannot start coroutines on a disabled behaviour or an inactive object, so no
            // hide is scheduled then.
            if (!isActiveAndEnabled)
            {
                return;
            }

            _hideVisualsRoutine = StartCoroutine(HideVisualsAfterDelay(delay));
        }

        /// <summary>
        /// Longest TotalDuration of the two players, taken as a maximum rather than a sum, and 0
        /// when neither is set.
        /// </summary>
        private float GetDeathFeedbackDuration()
        {
            float maxDuration = 0f;

            if (_onAboutToDie)
            {
                maxDuration = Mathf.Max(maxDuration, _onAboutToDie.TotalDuration);
            }

            if (_onDeathFeedback)
            {
                maxDuration = Mathf.Max(maxDuration, _onDeathFeedback.TotalDuration);
            }

            return maxDuration;
        }

        private IEnumerator HideVisualsAfterDelay(float delay)
        {
            // With zero delay nothing is yielded, so the hide runs inside the StartCoroutine call
            // itself.
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }

            SetDeathVisualsVisible(false);
            // Cleared so CancelHideVisualsRoutine treats the hide as finished.
            _hideVisualsRoutine = null;
        }

        private void CancelHideVisualsRoutine()
        {
            if (_hideVisualsRoutine == null)
            {
                return;
            }

            StopCoroutine(_hideVisualsRoutine);
            _hideVisualsRoutine = null;
        }

        private void RestoreDeathVisuals()
        {
            SetDeathVisualsVisible(true);
        }

        private static void ResetFeedbackPlayer(MMF_Player feedbackPlayer)
        {
            if (!feedbackPlayer)
            {
                return;
            }

            // Stopping first and then restoring initial values returns the targets the player
            // animated to their state before playing.
            feedbackPlayer.StopFeedbacks();
            feedbackPlayer.RestoreInitialValues();
        }

        private void SetDeathVisualsVisible(bool visible)
        {
            // Arrays are rebuilt on demand if they were never cached or the root was missing at
            // caching time.
            if (_deathVisualSpriteRenderers == null || _deathVisualInitialStates == null)
            {
                CacheDeathVisualSpriteRenderers();
            }

            if (_deathVisualSpriteRenderers == null || _deathVisualInitialStates == null)
            {
                return;
            }

            for (int i = 0; i < _deathVisualSpriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = _deathVisualSpriteRenderers[i];
                if (!spriteRenderer)
                {
                    continue;
                }

                // Hiding disables every cached renderer; showing enables only those recorded as
                // enabled.
                spriteRenderer.enabled = visible && _deathVisualInitialStates[i];
            }
        }
    }
}
