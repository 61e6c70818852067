/*
 * RunBuffManager keeps the buffs granted during the current round as one running total per buff
 * definition. Each grant is pushed into PlayerStatsManager at once as a runtime delta. The
 * recorded totals let ApplyActiveBuffs put the buffs back after a full stat reload. Grants raise
 * state and granted events, then show floating popups one after another. Everything is cleared
 * when a run starts or ends.
 */
using System;
using System.Collections.Generic;
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.UI;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Stat contributions that only exist while a round is active.
    /// Applied as deltas on top of BaseStats + SkillTree so the existing
    /// ApplyEffectAll flow is untouched. The list clears when a run starts
    /// and when it ends.
    /// </summary>
    [DefaultExecutionOrder(-900_000_001)] // clears before PlayerStatsManager reloads at a run's end
    public class RunBuffManager : MonoBehaviour
    {
        /// <summary>
        /// World-space offset above the player where non-damage popups appear.
        /// </summary>
        [SerializeField] private Vector3 _popupOffset = new Vector3(0f, 2.5f, 0f);
        /// <summary>
        /// Delay between consecutive popups in one sequence; 0 shows them all without waiting.
        /// </summary>
        [SerializeField, Min(0)] private int _popupStaggerMilliseconds = 120;

        public static RunBuffManager Instance { get; private set; }

        [Serializable]
        public struct ActiveBuff
        {
            public RunBuffDefinition definition;
            // Sum of all amounts granted for this definition.
            public float totalAmount;
        }

        /// <summary>
        /// Carries the running total for a definition after a grant, unlike BuffGrantedEvent, which
        /// carries only the amount of that single grant.
        /// </summary>
        public readonly struct BuffStateChangedEvent
        {
            public readonly RunBuffDefinition definition;
            public readonly float totalAmount;

            public BuffStateChangedEvent(RunBuffDefinition definition, float totalAmount)
            {
                this.definition = definition;
                this.totalAmount = totalAmount;
            }
        }

        public readonly struct BuffGrantedEvent
        {
            public readonly RunBuffDefinition definition;
            public readonly float grantedAmount;

            public BuffGrantedEvent(RunBuffDefinition definition, float grantedAmount)
            {
                this.definition = definition;
                this.grantedAmount = grantedAmount;
            }
        }

        private readonly List<ActiveBuff> _activeBuffs = new();
        /// <summary>
        /// Maps each definition to its slot in _activeBuffs. The two collections are only added to
        /// and cleared together, so every stored index stays valid.
        /// </summary>
        private readonly Dictionary<RunBuffDefinition, int> _buffIndices = new();

        public IReadOnlyList<ActiveBuff> ActiveBuffs => _activeBuffs;

        public static event Action<BuffStateChangedEvent> OnBuffStateChanged;
        public static event Action<BuffGrantedEvent> OnBuffGranted;
        public static event Action OnBuffsCleared;

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                // Only the duplicate component is removed, so the first instance keeps receiving
                // grants.
                Destroy(this);
            }
        }

        private void OnEnable()
        {
            RunManager.OnRunStarted += ResetState;
            RunManager.OnRunEnded += ResetState;
        }

        private void OnDisable()
        {
            RunManager.OnRunStarted -= ResetState;
            RunManager.OnRunEnded -= ResetState;
        }

        public void Grant(RunBuffReward reward)
        {
            // Grants outside an active round are dropped without events or popups.
            if (!RunManager.Instance || !RunManager.Instance.RoundInProgress) return;
            if (!TryApplyReward(reward, out var grantedEvent)) return;

            OnBuffGranted?.Invoke(grantedEvent);
            ShowPopupSequenceAsync(new[] { grantedEvent }, destroyCancellationToken).Forget();
        }

        public void GrantAll(RunBuffReward[] rewards)
        {
            if (!RunManager.Instance || !RunManager.Instance.RoundInProgress) return;
            if (rewards == null || rewards.Length == 0) return;

            // The list is only allocated once a reward actually applies, so a batch of all-invalid
            // rewards allocates nothing and shows no popups.
            List<BuffGrantedEvent> grantedEvents = null;
            foreach (var reward in rewards)
            {
                if (!TryApplyReward(reward, out var grantedEvent)) continue;
                grantedEvents ??= new List<BuffGrantedEvent>(rewards.Length);
                grantedEvents.Add(grantedEvent);
                // Each grant's event fires immediately, while its popup waits for its turn in the
                // shared staggered sequence.
                OnBuffGranted?.Invoke(grantedEvent);
            }

            if (grantedEvents is { Count: > 0 })
            {
                ShowPopupSequenceAsync(grantedEvents, destroyCancellationToken).Forget();
            }
        }

        private bool TryApplyReward(RunBuffReward reward, out BuffGrantedEvent grantedEvent)
        {
            grantedEvent = default;
            // Invalid rewards and zero amounts are rejected before any stat or bookkeeping
            // changes.
            if (!reward.IsValid || !reward.HasNonZeroAmount()) return false;

            var amount = reward.Amount;
            var statType = reward.definition.StatType;
            var stats = PlayerStatsManager.Instance;
            if (!stats) return false;

            if (statType.IsFloat)
            {
                stats.ApplyRuntimeDelta(statType, amount);
            }
            else
            {
                // Integer stats are rounded on the running total, not per grant. For example, with
                // a previous total of 0.4 and a grant of 0.4, RoundToInt(0.8) − RoundToInt(0.4) =
                // 1 − 0 adds 1, so the live stat matches what ApplyAmountToStats gives for the
                // total after a reload.
                var previousTotal = _buffIndices.TryGetValue(reward.definition, out var previousIndex) ? _activeBuffs[previousIndex].totalAmount : 0f;
                stats.ApplyRuntimeDelta(statType, Mathf.RoundToInt(previousTotal + amount) - Mathf.RoundToInt(previousTotal));
            }

            if (_buffIndices.TryGetValue(reward.definition, out var index))
            {
                // ActiveBuff is a struct, so the copy must be written back into the list for the
                // new total to stick.
                var buff = _activeBuffs[index];
                buff.totalAmount += amount;
                _activeBuffs[index] = buff;
            }
            else
            {
                // The index is taken before Add, so it points at the entry appended next.
                index = _activeBuffs.Count;
                _buffIndices.Add(reward.definition, index);
                _activeBuffs.Add(new ActiveBuff { definition = reward.definition, totalAmount = amount });
            }

            var current = _activeBuffs[index];
            OnBuffStateChanged?.Invoke(new BuffStateChangedEvent(current.definition, current.totalAmount));
            grantedEvent = new BuffGrantedEvent(reward.definition, amount);
            return true;
        }

        /// <summary>
        /// Called during PlayerStatsManager.LoadStats after skill effects, so buffs survive a stat
        /// rebuild inside a round.
        /// </summary>
        public void ApplyActiveBuffs(ref Stats stats)
        {
            foreach (var buff in _activeBuffs)
            {
                ApplyAmountToStats(ref stats, buff.definition.StatType, buff.totalAmount);
            }
        }

        private static void ApplyAmountToStats(ref Stats stats, StatType statType, float amount)
        {
            if (statType.IsFloat)
            {
                ref var stat = ref stats.GetRef<float>(statType);
                stat += amount;
            }
            else
            {
                ref var stat = ref stats.GetRef<int>(statType);
                // The total is rounded once here, matching the sum of the incremental deltas
                // applied in TryApplyReward.
                stat += Mathf.RoundToInt(amount);
            }
        }

        private async UniTaskVoid ShowPopupSequenceAsync(IReadOnlyList<BuffGrantedEvent> grantedEvents, System.Threading.CancellationToken cancellationToken)
        {
            // Popups are stopped once the cancellation token fires; Grant and GrantAll pass the
            // component's destroy token.
            if (grantedEvents == null || grantedEvents.Count == 0) return;

            for (int i = 0; i < grantedEvents.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested) return;
                // If the spawner or player is missing, that popup is skipped, but the stagger
                // delay still applies.
                if (BuffNumbersSpawner.Instance && PlayerManager.Instance)
                {
                    var grantedEvent = grantedEvents[i];
                    var amountText = grantedEvent.definition.FormatAmount(grantedEvent.grantedAmount);

                    // Damage buffs are shown at the damage buff slot of the HUD.
                    if (IsDamageBuff(grantedEvent.definition) && TryShowDamageBuffPopup(grantedEvent, amountText)) continue;

                    var targetWorldPosition = PlayerManager.Instance.transform.position + _popupOffset;
                    BuffNumbersSpawner.Instance.ShowNumber(
                        targetWorldPosition,
                        amountText,
                        grantedEvent.definition.Icon,
                        grantedEvent.definition.Tint);
                }

                // No delay follows the last popup.
                if (i < grantedEvents.Count - 1 && _popupStaggerMilliseconds > 0)
                {
                    await UniTask.Delay(_popupStaggerMilliseconds, cancellationToken: cancellationToken);
                }
            }
        }

        /// <summary>
        /// Only the bookkeeping is cleared here. The stats themselves return to normal when
        /// PlayerStatsManager reloads on the same run events.
        /// </summary>
        private void ResetState()
        {
            _activeBuffs.Clear();
            _buffIndices.Clear();
            OnBuffsCleared?.Invoke();
        }

        private static bool TryShowDamageBuffPopup(BuffGrantedEvent grantedEvent, string amountText)
        {
            // A missing HUD passes a null slot. A false return makes the caller fall back to the
            // popup above the player.
            var damageBuffSlot = RunBuffHudView.Instance ? RunBuffHudView.Instance.DamageBuffSlotRectTransform : null;
            return BuffNumbersSpawner.Instance.TryShowDamageBuffNumber(
                damageBuffSlot,
                amountText,
                grantedEvent.definition.Icon,
                grantedEvent.definition.Tint);
        }

        private static bool IsDamageBuff(RunBuffDefinition definition)
        {
            var stats = PlayerStatsManager.Instance;
            var damageDefinition = stats ? stats.BuffDefinitions.baseDamageBuffDefinition : null;
            // A missing stats manager or unassigned damage definition makes this false, so the
            // buff is shown as a normal popup.
            return damageDefinition && definition == damageDefinition;
        }
    }
}
