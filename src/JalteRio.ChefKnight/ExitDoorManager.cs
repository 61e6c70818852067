/*
 * Runs the level's exit door. It stays closed and blocked until RunManager raises OnDoorOpened. It
 * then swaps in the current biome's sprites, plays its animation, feedback and break particles,
 * knocks back nearby enemies with a timed shockwave, starts a scale pulse and enables the trigger
 * that reports the player entering. RunManager's run-start and level-transition events close it
 * again, cancelling the shockwave and restoring the scale. In a biome's last room both events hide
 * the door and keep the trigger off. The last instance to run Awake is kept in a static field so
 * other code can ask for the door's position.
 */
using System.Collections.Generic;
using JalteRio.Utils.Extensions;
using JalteRio.ChefKnight.IO;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public class ExitDoorManager : MonoBehaviour
    {
        [SerializeField] private Collider2D doorTrigger;
        [SerializeField] private GameObject doorBlockerDebugVisual;
        [SerializeField] private Animator doorAnimator;
        [SerializeField] private MMF_Player doorOpenFeedback;
        [Header("Biome Visuals")]
        [SerializeField] private SpriteRenderer doorSpriteRenderer;
        [SerializeField] private SpriteRenderer blockerSpriteRenderer;
        /// <summary>
        /// One entry per biome index, picked through GetCurrentBiomeIndex; an index outside the
        /// array falls back to entry 0.
        /// </summary>
        [SerializeField] private BiomeDoorSprites[] biomeDoorSprites = new BiomeDoorSprites[4];
        [Header("Open Pulse")]
        [SerializeField] private Transform openPulseTarget;
        /// <summary>
        /// Scale the door jumps to on opening, eased back to 1 over openBumpDuration; a duration of
        /// zero or less turns the bump off.
        /// </summary>
        [SerializeField] private float openBumpScaleMultiplier = 1.25f;
        [SerializeField] private float openBumpDuration = 0.12f;
        /// <summary>
        /// Upper end of the continuous pulse. Update swings each axis between 1 and this value, and
        /// the default leaves z at 1.
        /// </summary>
        [SerializeField] private Vector3 openPulseMaxScaleMultiplier = new Vector3(1.08f, 1.08f, 1f);
        [SerializeField] private float openPulseCyclesPerSecond = 0.9f;
        [Header("Open Shockwave")]
        [SerializeField] private bool shockwaveEnabled = true;
        [SerializeField] private float shockwaveRadius = 4.5f;
        [SerializeField] private float shockwaveDamage = 1f;
        [SerializeField] private float shockwaveKnockback = 20f;
        /// <summary>
        /// Knockback fraction for an enemy at the edge of the radius; an enemy at the door gets the
        /// full shockwaveKnockback.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float shockwaveMinimumKnockbackMultiplier = 0.25f;
        [SerializeField] private float shockwaveTravelDuration = 0.25f;
        /// <summary>
        /// Polling interval of the shockwave loop, floored at 0.01 seconds. A target is hit on the
        /// first poll after the wave front passes it.
        /// </summary>
        [SerializeField] private float shockwaveStepInterval = 0.03f;
        [SerializeField] private LayerMask shockwaveLayers = ~0;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the same instance, so with several doors
        /// the last one to run Awake is the one reported.
        /// </summary>
        private static ExitDoorManager _activeDoor;
        private Vector3 _openPulseBaseScale;
        private bool _openPulseActive;
        private float _openBumpStartTime;
        /// <summary>
        /// Created by StartOpenShockwave, which cancels the previous one before replacing it.
        /// </summary>
        private System.Threading.CancellationTokenSource _shockwaveCancellationTokenSource;
        /// <summary>
        /// The particle system of the selected biome entry. SetDoorVisible(false) deactivates it,
        /// and PlayDoorBreakParticleEffect restarts it.
        /// </summary>
        private ParticleSystem _activeDoorBreakParticleEffect;

        /// <summary>
        /// Static, so listeners subscribe without a reference to the door; raised from
        /// OnTriggerEnter2D.
        /// </summary>
        public static event UnityAction OnPlayerEnterDoor;

        void Awake()
        {
            _activeDoor = this;
            if(openPulseTarget == null)
                openPulseTarget = transform;

            // Captured here and again in StartOpenPulse; StopOpenPulse restores this scale.
            _openPulseBaseScale = openPulseTarget.localScale;
            // Every door starts closed with biome sprites applied, before any RunManager event
            // arrives.
            ApplyClosedVisualState();
        }

        void Update()
        {
            if(!_openPulseActive || !openPulseTarget)
                return;

            // Maps the sine to 0..1 at openPulseCyclesPerSecond. With 0.9, one full swell and
            // shrink takes about 1.11 seconds.
            float pulse = (Mathf.Sin(Time.time * openPulseCyclesPerSecond * Mathf.PI * 2f) + 1f) * 0.5f;
            Vector3 multiplier = Vector3.LerpUnclamped(Vector3.one, openPulseMaxScaleMultiplier, pulse);
            // Multiplying by the bump lets the opening jump decay while the pulse is already
            // running. Once the bump has finished it is (1,1,1) and only the pulse remains.
            multiplier = Vector3.Scale(multiplier, GetOpenBumpMultiplier());
            openPulseTarget.localScale = Vector3.Scale(_openPulseBaseScale, multiplier);
        }

        void Start()
        {
            RunManager.OnRunStarted += CloseDoor;
            RunManager.DuringLevelTransition += CloseDoor;
            RunManager.OnDoorOpened += OpenDoor;
        }

        void OnDestroy()
        {
            // Stops the shockwave loop so it no longer hits enemies after this door is destroyed.
            CancelOpenShockwave();
            if(_activeDoor == this)
                _activeDoor = null;

            RunManager.OnRunStarted -= CloseDoor;
            RunManager.DuringLevelTransition -= CloseDoor;
            RunManager.OnDoorOpened -= OpenDoor;
        }

        /// <summary>
        /// Reports the trigger's position when a trigger is assigned, otherwise the door's own.
        /// Returns false and (0,0) when no door is alive or the stored one has been destroyed.
        /// </summary>
        public static bool TryGetActiveDoorPosition(out Vector2 position)
        {
            if(!_activeDoor)
            {
                position = default;
                return false;
            }

            Transform doorTransform = _activeDoor.doorTrigger ? _activeDoor.doorTrigger.transform : _activeDoor.transform;
            position = doorTransform.position;
            return true;
        }

        private void OpenDoor()
        {
            // In a biome's final room the door stays hidden and the trigger off even when opened,
            // so the room offers no exit through it.
            if(IsCurrentBiomeFinalRoom())
            {
                SetDoorVisible(false);
                doorTrigger.enabled = false;
                return;
            }

            SetDoorVisible(true);
            // Must run before PlayDoorBreakParticleEffect, because ApplyBiomeVisuals chooses which
            // particle system is active.
            ApplyBiomeVisuals();
            // Stopping first lets a repeated open restart the feedback from the beginning.
            doorOpenFeedback?.StopFeedbacks();
            if(doorAnimator)
                doorAnimator.SetTrigger("Open");
            if(doorOpenFeedback)
                doorOpenFeedback.PlayFeedbacks();

            PlayDoorBreakParticleEffect();
            StartOpenShockwave();
            StartOpenPulse();
            // The trigger is enabled last, after all effects have started.
            doorTrigger.enabled = true;
        }

        /// <summary>
        /// Takes the current scale as the new base and applies the bump's first frame at once, so
        /// the jump shows before the next Update.
        /// </summary>
        private void StartOpenPulse()
        {
            if(!openPulseTarget)
                return;

            _openPulseBaseScale = openPulseTarget.localScale;
            _openBumpStartTime = Time.time;
            _openPulseActive = true;
            openPulseTarget.localScale = Vector3.Scale(_openPulseBaseScale, GetOpenBumpMultiplier());
        }

        private Vector3 GetOpenBumpMultiplier()
        {
            if(openBumpDuration <= 0f)
                return Vector3.one;

            // Example with duration 0.12 and multiplier 1.25: 0.06 seconds after opening,
            // bumpAmount is 0.5 and the scale is 1.125. From 0.12 seconds on it stays 1.
            float bumpAmount = Mathf.Clamp01((Time.time - _openBumpStartTime) / openBumpDuration);
            float scale = Mathf.Lerp(openBumpScaleMultiplier, 1f, bumpAmount);
            return new Vector3(scale, scale, 1f);
        }

        private void StartOpenShockwave()
        {
            // Cancels any previous wave first. When the shockwave is disabled, the radius is zero,
            // or nobody is in range, no token source is created.
            CancelOpenShockwave();

            if(!shockwaveEnabled || shockwaveRadius <= 0f)
                return;

            List<ShockwaveTarget> targets = CollectShockwaveTargets();
            if(targets.Count <= 0)
                return;

            _shockwaveCancellationTokenSource = new System.Threading.CancellationTokenSource();
            ApplyOpenShockwaveAsync(targets, _shockwaveCancellationTokenSource.Token).Forget();
        }

        /// <summary>
        /// Walks the shared collider-to-damageable lookup and keeps live, enabled BasicEnemy
        /// entries on the selected layers whose nearest collider point lies within the radius. The
        /// result is sorted nearest first for the timed loop.
        /// </summary>
        private List<ShockwaveTarget> CollectShockwaveTargets()
        {
            var targets = new List<ShockwaveTarget>();
            var collidersToEnemies = ColliderDamageableLookup.Instance;
            if(collidersToEnemies == null)
                return targets;

            Vector2 doorPosition = transform.position;
            float sqrRadius = shockwaveRadius * shockwaveRadius;
            foreach(var pair in collidersToEnemies)
            {
                Collider2D collider = pair.Key;
                if(collider == null || !collider.enabled)
                    continue;

                // Tests the collider's layer bit against the mask; the default ~0 accepts every
                // layer.
                if((shockwaveLayers.value & (1 << collider.gameObject.layer)) == 0)
                    continue;

                if(pair.Value is not BasicEnemy enemy || !enemy.enabled || enemy.CurrentHP <= 0f)
                    continue;

                // Measures to the collider's closest point rather than the enemy's pivot, so a
                // large enemy is reached at its edge. A collider enclosing the door gives distance
                // zero.
                Vector2 closestPoint = collider.ClosestPoint(doorPosition);
                Vector2 offset = closestPoint - doorPosition;
                float sqrDistance = offset.sqrMagnitude;
                if(sqrDistance > sqrRadius)
                    continue;

                // Example with radius 4.5: a closest point 2.25 away gives 0.5. With the default
                // minimum of 0.25 the multiplier is 0.625, so knockback is 20 * 0.625 = 12.5.
                float distancePercent = shockwaveRadius > 0f ? Mathf.Clamp01(Mathf.Sqrt(sqrDistance) / shockwaveRadius) : 0f;
                float knockbackMultiplier = Mathf.Lerp(1f, shockwaveMinimumKnockbackMultiplier, distancePercent);
                targets.Add(new ShockwaveTarget(enemy, collider, distancePercent, knockbackMultiplier));
            }

            // ApplyOpenShockwaveAsync needs ascending order, because it only advances an index and
            // stops at the first target the wave has not reached.
            targets.Sort((lhs, rhs) => lhs.DistancePercent.CompareTo(rhs.DistancePercent));
            return targets;
        }

        /// <summary>
        /// Simulates a wave front spreading from the door. Each poll converts elapsed time into a
        /// fraction of the radius and hits every remaining target at or below it.
        /// </summary>
        private async UniTaskVoid ApplyOpenShockwaveAsync(List<ShockwaveTarget> targets, System.Threading.CancellationToken cancellationToken)
        {
            float duration = Mathf.Max(0f, shockwaveTravelDuration);
            float step = Mathf.Max(0.01f, shockwaveStepInterval);

            int nextTargetIndex = 0;
            float startTime = Time.time;
            while(nextTargetIndex < targets.Count && !cancellationToken.IsCancellationRequested)
            {
                float elapsed = Time.time - startTime;
                // Example with travel 0.25: a target at 0.5 is hit on the first poll at or after
                // 0.125 seconds. A duration of zero hits every target on the first pass.
                float waveDistancePercent = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
                while(nextTargetIndex < targets.Count && targets[nextTargetIndex].DistancePercent <= waveDistancePercent)
                {
                    ApplyShockwaveHit(targets[nextTargetIndex]);
                    nextTargetIndex++;
                }

                // Breaks before waiting so the loop ends right after the last hit.
                if(nextTargetIndex >= targets.Count)
                    break;

                // SuppressCancellationThrow turns cancellation into a normal return, and the while
                // condition then ends the loop without an exception.
                await UniTask.WaitForSeconds(step, cancellationToken: cancellationToken).SuppressCancellationThrow();
            }
        }

        /// <summary>
        /// Re-checks the enemy and collider because they may have died, been disabled or been
        /// destroyed between collection and the wave's arrival.
        /// </summary>
        private void ApplyShockwaveHit(ShockwaveTarget target)
        {
            BasicEnemy enemy = target.Enemy;
            Collider2D collider = target.Collider;
            if(!enemy || !enemy.enabled || enemy.CurrentHP <= 0f)
                return;

            if(!collider || !collider.enabled)
                return;

            // Pushes along the line from the door's pivot to the enemy's pivot, not from the
            // collider point used for timing. When the two pivots coincide it pushes up instead of
            // using a zero vector.
            Vector2 knockbackDirection = (Vector2)enemy.transform.position - (Vector2)transform.position;
            if(knockbackDirection.sqrMagnitude <= Mathf.Epsilon)
                knockbackDirection = Vector2.up;

            enemy.TakeDamage(shockwaveDamage, transform);
            enemy.TakeKnockback(shockwaveKnockback * target.KnockbackMultiplier, knockbackDirection);
        }

        private void CancelOpenShockwave()
        {
            _shockwaveCancellationTokenSource.TryCancel();
        }

        /// <summary>
        /// Stops feedback, animation, shockwave and pulse before deciding visibility, so closing
        /// during an opening leaves nothing running.
        /// </summary>
        private void CloseDoor()
        {
            doorOpenFeedback?.StopFeedbacks();
            if(doorAnimator)
                doorAnimator.SetTrigger("Close");

            CancelOpenShockwave();
            StopOpenPulse();
            if(IsCurrentBiomeFinalRoom())
            {
                SetDoorVisible(false);
                doorTrigger.enabled = false;
                return;
            }

            SetDoorVisible(true);
            // Restores the biome sprites and the blocker visual. The trigger is off in both
            // branches, so a closed door never reports the player.
            ApplyClosedVisualState();
            doorTrigger.enabled = false;
        }

        private void StopOpenPulse()
        {
            if(!openPulseTarget)
                return;

            _openPulseActive = false;
            openPulseTarget.localScale = _openPulseBaseScale;
        }

        private void ApplyClosedVisualState()
        {
            ApplyBiomeVisuals();

            if(!doorBlockerDebugVisual)
                return;

            doorBlockerDebugVisual.transform.localScale = Vector3.one;
            doorBlockerDebugVisual.transform.localRotation = Quaternion.identity;
            doorBlockerDebugVisual.SetActive(true);
        }

        /// <summary>
        /// True only during a round once the level index has reached the current biome's last
        /// level. With no RunManager, or no round in progress, the door acts as a normal door.
        /// </summary>
        private static bool IsCurrentBiomeFinalRoom()
        {
            return MMSingleton<RunManager>.HasInstance
                && MMSingleton<RunManager>.Current.RoundInProgress
                && MMSingleton<RunManager>.Current.CurrentLevelIndex >= RunManager.LevelsInCurrentBiome - 1;
        }

        /// <summary>
        /// Each renderer or object is optional and skipped if unassigned.
        /// </summary>
        private void SetDoorVisible(bool visible)
        {
            if(doorSpriteRenderer)
                doorSpriteRenderer.enabled = visible;

            if(blockerSpriteRenderer)
                blockerSpriteRenderer.enabled = visible;
            
            if(doorBlockerDebugVisual)
                doorBlockerDebugVisual.SetActive(visible);

            // Only hiding touches the particles; showing leaves them to ApplyBiomeVisuals and
            // PlayDoorBreakParticleEffect.
            if(!visible && _activeDoorBreakParticleEffect)
                _activeDoorBreakParticleEffect.gameObject.SetActive(false);
        }

        private void ApplyBiomeVisuals()
        {
            if(biomeDoorSprites == null || biomeDoorSprites.Length == 0)
                return;

            int biomeIndex = GetCurrentBiomeIndex();
            // An out-of-range index, for example 5 with four entries, falls back to entry 0. A
            // sprite left empty in an entry keeps what the renderer already shows.
            int safeIndex = biomeIndex >= 0 && biomeIndex < biomeDoorSprites.Length ? biomeIndex : 0;
            BiomeDoorSprites selectedSprites = biomeDoorSprites[safeIndex];
            if(doorSpriteRenderer && selectedSprites.DoorSprite)
                doorSpriteRenderer.sprite = selectedSprites.DoorSprite;

            if(blockerSpriteRenderer && selectedSprites.BlockerSprite)
                blockerSpriteRenderer.sprite = selectedSprites.BlockerSprite;

            SetActiveDoorBreakParticleEffect(selectedSprites.DoorBreakParticleEffect);
        }

        /// <summary>
        /// Stops and clears every entry's particle system and keeps only the selected one active,
        /// so switching biome leaves no other biome's particles showing.
        /// </summary>
        private void SetActiveDoorBreakParticleEffect(ParticleSystem selectedParticleEffect)
        {
            _activeDoorBreakParticleEffect = selectedParticleEffect;
            for(int i = 0; i < biomeDoorSprites.Length; i++)
            {
                ParticleSystem particleEffect = biomeDoorSprites[i].DoorBreakParticleEffect;
                if(!particleEffect)
                    continue;

                bool isSelected = particleEffect == selectedParticleEffect;
                particleEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particleEffect.gameObject.SetActive(isSelected);
            }
        }

        private void PlayDoorBreakParticleEffect()
        {
            if(!_activeDoorBreakParticleEffect)
                return;

            _activeDoorBreakParticleEffect.gameObject.SetActive(true);
            // Stopping and clearing before Play restarts the burst from its first frame, even if
            // it was still playing.
            _activeDoorBreakParticleEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _activeDoorBreakParticleEffect.Play(true);
        }

        /// <summary>
        /// A running round uses the biome fixed at run start. Otherwise it uses the GameManager's
        /// current selection, and 0 when neither is available.
        /// </summary>
        private int GetCurrentBiomeIndex()
        {
            if(MMSingleton<RunManager>.HasInstance
                && MMSingleton<RunManager>.Current.RoundInProgress)
            {
                return MMSingleton<RunManager>.Current.SelectedBiomeIndexAtRunStart;
            }

            if(MMSingleton<GameManager>.HasInstance && MMSingleton<GameManager>.Current.BiomeSelection)
                return MMSingleton<GameManager>.Current.BiomeSelection.SelectedBiome;

            return 0;
        }

        /// <summary>
        /// Snapshot of a target taken when the door opens, so its distance and knockback scale stay
        /// fixed while the wave travels.
        /// </summary>
        private readonly struct ShockwaveTarget
        {
            public readonly BasicEnemy Enemy;
            public readonly Collider2D Collider;
            public readonly float DistancePercent;
            public readonly float KnockbackMultiplier;

            public ShockwaveTarget(BasicEnemy enemy, Collider2D collider, float distancePercent, float knockbackMultiplier)
            {
                Enemy = enemy;
                Collider = collider;
                DistancePercent = distancePercent;
                KnockbackMultiplier = knockbackMultiplier;
            }
        }

        /// <summary>
        /// Serializable so each biome's sprites and particles can be assigned in the inspector.
        /// </summary>
        [System.Serializable]
        private struct BiomeDoorSprites
        {
            public Sprite DoorSprite;
            public Sprite BlockerSprite;
            public ParticleSystem DoorBreakParticleEffect;
        }

        /// <summary>
        /// Raises the event only for the player's collider; any other collider entering the trigger
        /// is ignored.
        /// </summary>
        void OnTriggerEnter2D(Collider2D other)
        {
            if(other == MMSingleton<PlayerManager>.Instance.Collider)
            {
                OnPlayerEnterDoor?.Invoke();
            }
        }
    }
}
