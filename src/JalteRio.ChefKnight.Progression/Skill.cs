/*
 * Serializable data for one skill-tree node: display text and icon, per-level prices, the stat
 * delta each level grants, tooltip and visual flags, and editor layout data.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalteRio.ChefKnight.Economy;
using UnityEngine;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight.Progression
{
    [Serializable]
    public struct Skill
    {
        public LocalizedString name;
        public LocalizedString description;
        public Sprite icon;
        public StackedObject<Resource>[] costPerLevel;
        [HideInInspector] public SkillPlannedBiomeStage[] costPerBiomeStage;
        public StatDelta stat;

        [Tooltip("When enabled, hides the green before/after stat row in the tooltip for this skill.")]
        public bool hideStatValueComparisonInTooltip;

        [Tooltip("When enabled, shows the green before/after stat row as a percentage relative to this stat's base value.")]
        public bool showStatValueComparisonAsPercentage;

        [Tooltip("When enabled for percentage stats, shows the green before/after stat row using the stat's real normalized percentage value, e.g. 10% -> 12.5%, instead of gain from 0%.")]
        public bool showRealBasePercentageValueComparison;

        [Tooltip("When enabled, this skill emits its rare idle particles while available.")]
        public bool rareSkill;

        [Tooltip("When enabled, this skill uses the larger configured visual scale.")]
        public bool bigSkill;

        [HideInInspector]
        public SkillPlannedBiomeStage plannedUnlockBiome;

        [HideInInspector]
        public SkillConnectionShape incomingConnectionShape;

        [HideInInspector]
        public Vector2 position;

        /// <summary>
        /// The price of going from level n to n+1 is costPerLevel[n]. That is why PurchaseSkill
        /// treats a level equal to this count as maxed.
        /// </summary>
        public readonly byte Levels => (byte)costPerLevel.Length;

        /// <summary>
        /// statInt and statFloat share the same bytes at offset 16, so only the one matching
        /// statType.IsFloat is meaningful. Only statInt is serialized; a float value is stored as
        /// its raw bits and read back through statFloat.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [Serializable]
        public struct StatDelta
        {
            [FieldOffset(0)] public StatType statType;

            [FieldOffset(16)] public int statInt;

            [NonSerialized, FieldOffset(16)] public float statFloat;

            /// <summary>
            /// Lets a StatDelta be passed wherever a StatType is expected.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static implicit operator StatType(in StatDelta statDelta) => statDelta.statType;
        }
    }
}
