/*
 * PlayerStatsManager builds the player's live stats from base stats, purchased skill levels and
 * any active run buffs, and raises OnStatsChanged whenever they change. The stats are rebuilt when
 * the manager wakes, when a skill is bought, and when a run starts or ends. Between rebuilds,
 * runtime deltas are added directly to the live copy. Only the first instance registers itself;
 * later ones remove their own component.
 */
using System;
using System.Runtime.CompilerServices;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// The very early execution order runs this Awake before most scripts, so stats are loaded
    /// before other components read Instance.
    /// </summary>
    [DefaultExecutionOrder(-900_000_000)]
    public class PlayerStatsManager : MonoBehaviour
    {
        [SerializeField] private SaveDataHandler _save;
        [SerializeField] private SkillTree _skillTree;
        [SerializeField] private BaseStats _baseStats;
        private ref SaveData Save => ref _save.data;
        private Stats _stats;
        public static PlayerStatsManager Instance { get; private set; } = null;
        public static event Action OnStatsChanged;
        public ref readonly Stats Stats => ref _stats;
        public ref readonly BaseStats.BuffDefinitions BuffDefinitions => ref _baseStats.RunBuffDefinitions;
        public float BasePlayerMovementSpeed => _baseStats.Stats.player.movementSpeed;

        private void Awake()
        {
            if (TryRegisterSingleton())
            {
                LoadStats();
            }

            // Only the component is destroyed, not its GameObject, so a duplicate's other
            // components stay alive.
            Boolean TryRegisterSingleton()
            {
                var isFirst = Instance == null;
                if (isFirst)
                {
                    Instance = this;
                    return isFirst;
                }
                
                Destroy(this);
                return isFirst;
            }
        }

        private void OnEnable()
        {
            PurchaseSkill.OnSkillPurchased += OnSkillPurchased;
            RunManager.OnRunStarted += ReloadStats;
            RunManager.OnRunEnded += ReloadStats;
        }

        private void OnDisable()
        {
            PurchaseSkill.OnSkillPurchased -= OnSkillPurchased;
            RunManager.OnRunStarted -= ReloadStats;
            RunManager.OnRunEnded -= ReloadStats;
        }

        private void OnSkillPurchased(PurchaseSkill.Event @event)
        {
            ReloadStats();
        }

        /// <summary>
        /// Stats are rebuilt from scratch, so any runtime delta applied only through
        /// ApplyRuntimeDelta is lost here unless RunBuffManager reapplies it.
        /// </summary>
        public void ReloadStats()
        {
            LoadStats();
            OnStatsChanged?.Invoke();
        }

        /// <summary>
        /// Changes only the live copy; the next LoadStats discards it. The stat type must match the
        /// int or float field it refers to.
        /// </summary>
        public void ApplyRuntimeDelta(StatType statType, int delta)
        {
            ref int stat = ref _stats.GetRef<int>(statType);
            stat += delta;
            OnStatsChanged?.Invoke();
        }
        
        public void ApplyRuntimeDelta(StatType statType, float delta)
        {
            ref float stat = ref _stats.GetRef<float>(statType);
            stat += delta;
            OnStatsChanged?.Invoke();
        }

        private void LoadStats()
        {
            _stats = _baseStats.Stats;
            // The skill level array is sized to the tree before the tree effects index into it by
            // skill.
            Save.EnsureCollections();
            Save.EnsureSkillLevelsSize(_skillTree.Count);
            ApplyTreeEffects.ApplyEffectAll(ref _stats, _skillTree, Save.skillLevels);
            // Run buffs are added last, on top of the base and skill values.
            ReapplyActiveRunBuffs();
        }

        private void ReapplyActiveRunBuffs()
        {
            if (!RunBuffManager.Instance) return;
            RunBuffManager.Instance.ApplyActiveBuffs(ref _stats);
        }
    }
}
