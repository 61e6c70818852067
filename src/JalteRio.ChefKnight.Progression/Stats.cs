/*
 * Holds every tunable player stat for a run as one packed struct of numeric groups, and gives each
 * numeric field an identity by its byte offset inside Stats. StatType reflects over Stats once,
 * when the type is first used, to build tables from "group.field" paths to offsets, the set of
 * float offsets and a descriptor per field. A StatType resolves through its authored path when
 * that path is in the table, and otherwise falls back to its stored offset; equality and hashing
 * use that resolved offset. StatsExtensions then reads or writes a field by adding the offset to
 * the struct's address, so field order and types here define those identities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight.Progression
{
    /// <summary>
    /// Raw player stats for the current run.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Stats
    {
        /// <summary>
        /// Declaration order fixes the byte offsets that StatType keys on. Inserting, removing or
        /// retyping a field here shifts the offset of every field after it.
        /// </summary>
        public Player    player;
        public Adrenaline adrenaline;
        /// <summary>
        /// Offsets depend on position, not on names. Renaming a group still changes every
        /// "group.field" path built from it, and authored StatTypes with an old path then fall back
        /// to their stored statIndex.
        /// </summary>
        [FormerlySerializedAs("weaponStats")]
        public Weapon    weapon;
        public Level     level;
        public ResourceBags resourceBags;
        public Cooking   cooking;
        public Chests    chests;
        public Buffs     buffs;

        /// <summary>
        /// Each int, uint and float field of a group becomes an addressable stat, reached by a path
        /// such as "cooking.shopSellValueMultiplier".
        /// </summary>
        [Serializable]
        public struct Cooking
        {
            [Header("Cooking Pot")]
            public float potDepositRateMultiplier;
            public float potCookingRateMultiplier;
            public float potPickupRateMultiplier;
            public float potOutputAutomationFireRate;

            [Header("Spice Station")]
            public float seasoningDepositRateMultiplier;
            public float seasoningRateMultiplier;
            public float seasoningExtraChance;
            public float seasoningTier1ValueMultiplier;
            public float seasoningTier2ValueMultiplier;

            [Header("Shop")]
            public float shopDepositRateMultiplier;
            public float shopSellSpeedMultiplier;
            public float shopSellValueMultiplier;
            public uint sellingCombo;
            public float seasonerOutputAutomationFireRate;

            [Header("not used")]
            public int dishCarryLimit;
            public int autoCookingEnabled;

            [Header("Unlocks")]
            [Tooltip("0 = locked, 1 = unlocked")]
            public int potAutomationUnlocked;
            [Tooltip("0 = locked, 1 = unlocked")]
            public int seasonerAutomationUnlocked;
            [FormerlySerializedAs("seasoningStationUnlocked")]
            public int isSeasoningStationUnlocked;

            /// <summary>
            /// Any positive value counts as unlocked. A flag pushed above 1 by stacked deltas stays
            /// unlocked, and zero or a negative value stays locked.
            /// </summary>
            public readonly bool IsPotAutomationUnlocked => potAutomationUnlocked > 0;
            public readonly bool IsSeasonerAutomationUnlocked => seasonerAutomationUnlocked > 0;
            public readonly bool IsSeasoningStationUnlocked => isSeasoningStationUnlocked > 0;
        }

        [Serializable]
        public struct Level
        {
            /// <summary>
            /// Both constants are static, so the instance-only reflection scans in StatType never
            /// list them as stats.
            /// </summary>
            const int BIOME_COUNT = 4;
            public const int LEVELS_COUNT = 3;

            [Header("Level stats")]
            public int levelTimer;
            public float waveSpawnInterval;
            [FormerlySerializedAs("ReduceLevelScoreRequirementsMultiplier")]
            public float levelScoreProgressMultiplier;

            [Header("Enemy stats")]
            public uint enemiesPerWaveBiome1;
            public uint enemiesPerWaveBiome2;
            public uint enemiesPerWaveBiome3;
            public uint enemiesPerWaveBiome4;
            public float roomEntryEnemyWaveMultiplier;
            [Tooltip("Normalized chance. 0.1 = 10%.")]
            public float chanceToSpawnEnemyOnEnemyDeath;

            [Header("Extra drops")]
            public int extraGooValue;
            [Tooltip("Normalized chance. 0.1 = 10%.")]
            public float extraIngredientDropChange;
            [Tooltip("Normalized chance per room. 0.1 = 10%.")]
            public float extraIngredientDropChancePerRoom;

            /// <summary>
            /// These private fields are still scanned, because the reflection flags include
            /// NonPublic. They appear as stats with paths like "level._improvedEnemySpawnChance1".
            /// </summary>
            [SerializeField]
            float _improvedEnemySpawnChance1;
            [SerializeField]
            float _improvedEnemySpawnChance2;
            [SerializeField]
            float _improvedEnemySpawnChance3;

            [Header("On room cleared")]
            public float timerOnRoomCleared;
            public float timerOnEnemyKilled;
            public float timerOnXEnemiesKilled;
            public int XEnemiesNeededForTimerBoost;
            [Tooltip("0 = locked, 1 = unlocked")]
            public int enemyWaveSpawningUnlocked;

            public readonly uint GetEnemiesPerWaveForBiome(int biomeIndex)
            {
                // The index is clamped to 0..3 before the switch, so -1 reads biome 1 and 9 reads
                // biome 4 instead of failing.
                return Mathf.Clamp(biomeIndex, 0, BIOME_COUNT - 1) switch
                {
                    0 => enemiesPerWaveBiome1,
                    1 => enemiesPerWaveBiome2,
                    2 => enemiesPerWaveBiome3,
                    _ => enemiesPerWaveBiome4
                };
            }

            public readonly int GetRoomEntryEnemiesForBiome(int biomeIndex)
            {
                // Scales the wave size by the room-entry multiplier and rounds up: 5 enemies × 1.5
                // = 7.5 gives 8. Max(0, …) keeps a negative multiplier from producing a negative
                // count.
                return Mathf.Max(0, Mathf.CeilToInt(GetEnemiesPerWaveForBiome(biomeIndex) * roomEntryEnemyWaveMultiplier));
            }
        }

        [Serializable]
        public struct Adrenaline
        {
            [Header("Adrenaline buffs")]
            public float adrenalineBoostSpeedMultiplier;
            public float adrenalineBoostAttackSpeedMultiplier;
            public float adrenalineBoostAttackRangeMultiplier;
            public float adrenalineBoostDuration;
            public float adrenalineBoostDamageMultiplier;

            [Header("Gain Adrenaline")]
            public int adrenalineBoostOnBagPickup;
            public int adrenalineBoostOnRoomEntered;
            public int adrenalineBoostOnRoomCleared;
            public int adrenalineBoostOnStaffActivation;
            public int adrenalineBoostOnRollingPinActivation;
            public int adrenalineBoostOnChestKilled;
        }

        [Serializable]
        public struct Buffs
        {
            [Header("Base Damage Rewards")]
            public int baseDamageOnRoomCleared;
            public int baseDamageOnBasicEnemyKilled;
            public int baseDamageOnEveryXBasicEnemyKilled;
            public int basicEnemiesNeededForBaseDamageBuff;
            public int baseDamageOnBagPickup;
            public int baseDamageOnChestKilled;
        }

        [Serializable]
        public struct Chests
        {
            [Header("Chest spawn chance")]
            public float spawnChancePercent;

            [Header("Guaranteed extra chests by room")]
            public int guaranteedExtraRoom1;
            public int guaranteedExtraRoom2;
            public int guaranteedExtraRoom3;
            public int guaranteedExtraRoom4;
            public int guaranteedExtraRoom5;

            [Header("Chest rewards")]
            public float currencyPerChestBonusPercent;
        }

        [Serializable]
        public struct Player
        {
            [Header("player base stats")]
            public int health;
            public float movementSpeed;
            public float iFramesDuration;
            public float pickupRange;

            [Header("Unlocks")]
            [Tooltip("0 = locked, 1 = unlocked")]
            public int gemChestUnlocked;

            [Header("on room cleared")]
            public float permaSpeedBoostOnRoomCleared;
            public int healthRestoredOnRoomCleared;

            [Header("Staff")]
            public float staffMovementSpeedBoost;
        }

        [Serializable]
        public struct ResourceBags
        {
            public uint bagsAtLevelStart;
            public float bagSpawnInterval;
            public uint bagsPerWave;
            public uint maxBags;
            public uint resourcesPerBag;
            public int damageBoostPerBag;
            public int addTimerPerBag;
            public int damageBoostPer6Bags;
            [FormerlySerializedAs("dropGooBoostAmountPer3Bags")]
            public int increaseIngredientDropRatePerXBags;
            public float spiceBagKnifeBurstRange;
            public int spiceBagKnifeBurstAlwaysCrit;
            public float rollingPinCooldownReductionOnBagPickup;
            public float staffCooldownReductionOnBagPickup;
        }

        [Serializable]
        public struct Weapon
        {
            public int baseDamage;

            [Header("Throwing Weapon")]
            [Tooltip("multiplier for the base damage")]
            public float meleeDamageMultiplier;
            [Tooltip("Chance for thrown knives to deal critical damage.")]
            [Range(0f, 1f)]
            public float meleeCritChance;
            [Tooltip("Total damage multiplier applied when a thrown-knife crit occurs.")]
            public float meleeCritDamageMultiplier;
            [Tooltip("Damage ticks per second")]
            public float meleeAttackSpeed;
            public float meleeAttackKnockback;
            public float meleeAngle;
            public float meleeRange;
            public float knifeTravelTime;

            [Header("Rolling Pin")]
            public float rollingPinDamageMultiplier;
            public float rollingPinKnockback;
            public float rollingPinCooldown;
            public float rollingPinProjectileSpeed;
            public float rollingPinStartSize;
            public float rollingPinDuration;
            public uint rollingPinBounces;
            public float rollingPinAdditionalSizePercentOnKill;
            public float rollingPinBounceSpeedMultiplier;
            public float rechargeOnAnyEnemyDied;
            public float rechargeOnRollingPinKill;

            [Header("Staff")]
            public float staffDamageMultiplier;
            public float staffKnockback;
            public float staffCooldown;
            public float staffHitsPerSecond;
            public float staffStartSize;
            public float staffDuration;
            public float staffGrowOnKill;
            public float staffExtendOnKill;
            public float staffPullStrength;
            public float staffPullRangeMultiplier;
            public float staffPullDeadZoneRadius;
            [Range(0f, 1f)]
            public float staffPullPeakDistancePercent;
            [Range(0f, 1f)]
            public float staffPullOuterEdgeMultiplier;
            public float staffMovementSpeedMultiplier;

            [Header("Hammer")]
            public float hammerDamageMultiplier;
            public float hammerFireRate;
            public float hammerProcChance;
            public float hammerAoESize;
            public float hammerKnockback;

            [Header("Lightning")]
            public float lightningDamageMultiplier;
            [Range(0f, 1f)]
            public float lightningProcChance;
            public uint lightningChains;
            [Tooltip("Chance for a chain lightning proc to become a crit.")]
            [Range(0f, 1f)]
            public float lightningCritChance;
            [Tooltip("Total damage multiplier applied when a chain lightning crit occurs.")]
            public float lightningCritDamageMultiplier;
            [Tooltip("Additional jumps added when a chain lightning crit occurs.")]
            public uint lightningCritBonusChains;
            [Tooltip("Chance for a chain lightning crit to upgrade into a mega crit.")]
            [Range(0f, 1f)]
            public float lightningMegaCritChance;
            [Tooltip("Total damage multiplier applied when a chain lightning mega crit occurs.")]
            public float lightningMegaCritDamageMultiplier;
            [Tooltip("Additional jumps added when a chain lightning mega crit occurs.")]
            public uint lightningMegaCritBonusChains;

            [Header("Weapon Unlocks")]
            [Tooltip("0 = locked, 1 = unlocked")]
            public int rollingPinUnlocked;
            [Tooltip("0 = locked, 1 = unlocked")]
            public int staffUnlocked;
            [Tooltip("0 = locked, 1 = unlocked")]
            public int hammerUnlocked;
            [Tooltip("0 = locked, 1 = unlocked")]
            public int lightningUnlocked;
        }
    }

    /// <summary>
    /// Runtime-facing identifier for a raw stat field in `Stats`.
    ///
    /// `statIndex` is the canonical resolved storage offset. When `_fieldName`
    /// is populated, `Validate()` resolves that path into `statIndex`.
    /// </summary>
    [Serializable]
    public struct StatType : IEquatable<StatType>
    {
        /// <summary>
        /// Describes one addressable stat: its path, its group name as category, a spaced display
        /// name, its field type, its reflection handle and a ready-made StatType.
        /// </summary>
        public readonly struct SupportedStatField
        {
            public readonly string Path;
            public readonly string Category;
            public readonly string DisplayName;
            public readonly Type FieldType;
            public readonly StatType StatType;
            public readonly FieldInfo FieldInfo;

            public SupportedStatField(string path, string category, string displayName, Type fieldType, FieldInfo fieldInfo)
            {
                Path = path;
                Category = category;
                DisplayName = displayName;
                FieldType = fieldType;
                FieldInfo = fieldInfo;
                // The StatType carries both the computed offset and the path, so it resolves
                // through the path table just like an authored one.
                StatType = new StatType { statIndex = (int)Reflection.GetFieldOffsetNested<Stats>(path, '.'), _fieldName = path };
            }
        }

        /// <summary>
        /// Canonical numeric stat identity. This is the offset of the resolved
        /// numeric field inside `Stats`, and is the value that must stay stable.
        /// </summary>
        public int statIndex;

        /// <summary>
        /// The selected nested path inside `Stats`.
        /// Examples: <c>weapon.baseDamage</c> or <c>player.health</c>.
        /// This is the authoring representation of the concrete field type.
        /// </summary>
        [SerializeField]
        string _fieldName;

        /// <summary>
        /// The tables are built once, on first use of StatType, and nothing in this type changes
        /// them afterwards. Each one walks the same nesting: every group field of Stats, then that
        /// group's numeric fields.
        /// </summary>
        static readonly HashSet<int>         _floatOffsets                 = PopulateFloatOffsets();
        static readonly Dictionary<string,int> _offsetsByFieldName           = PopulateOffsetsByFieldName();
        static readonly SupportedStatField[]   _supportedStatFields          = PopulateSupportedStatFields();
        /// <summary>
        /// Static initializers run in textual order, and this one reads _supportedStatFields. Moved
        /// above it, ToDictionary would receive a null array. Keys are unique because field names
        /// are unique within a type.
        /// </summary>
        static readonly Dictionary<string,SupportedStatField> _supportedStatFieldsByName = _supportedStatFields.ToDictionary(field => field.Path, StringComparer.Ordinal);

        /// <summary>
        /// Maps each "group.field" path to its byte offset. ResolvedStatIndex reads this table, so
        /// it is the live source of offsets for authored StatTypes.
        /// </summary>
        static Dictionary<string, int> PopulateOffsetsByFieldName()
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            foreach (var groupField in typeof(Stats).GetFields(flags))
            {
                foreach (var innerField in groupField.FieldType.GetFields(flags))
                {
                    if (!IsSupportedStatField(innerField))
                        continue;

                    string path = $"{groupField.Name}.{innerField.Name}";
                    // Uses indexer assignment, so a repeated path would overwrite the entry rather
                    // than throw.
                    map[path] = (int)Reflection.GetFieldOffsetNested<Stats>(path, '.');
                }
            }

            return map;
        }

        /// <summary>
        /// Builds one descriptor per addressable field, in the order reflection returns groups and
        /// fields, with the group name as the category.
        /// </summary>
        static StatType.SupportedStatField[] PopulateSupportedStatFields()
        {
            var fields = new List<StatType.SupportedStatField>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            foreach (var groupField in typeof(Stats).GetFields(flags))
            {
                string category = groupField.Name;
                foreach (var innerField in groupField.FieldType.GetFields(flags))
                {
                    if (!IsSupportedStatField(innerField))
                        continue;

                    string path = $"{category}.{innerField.Name}";
                    // Display name example: "enemiesPerWaveBiome1" becomes "Enemies Per Wave Biome
                    // 1".
                    fields.Add(new StatType.SupportedStatField(path, category, NicifyFieldName(innerField.Name), innerField.FieldType, innerField));
                }
            }

            return fields.ToArray();
        }

        /// <summary>
        /// Collects only float offsets. IsFloat tests membership here, so int and uint fields both
        /// count as non-float.
        /// </summary>
        static HashSet<int> PopulateFloatOffsets()
        {
            var offsets = new HashSet<int>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            foreach (var groupField in typeof(Stats).GetFields(flags))
            {
                foreach (var innerField in groupField.FieldType.GetFields(flags))
                {
                    if (!IsSupportedStatField(innerField) || innerField.FieldType != typeof(float))
                        continue;

                    string path = $"{groupField.Name}.{innerField.Name}";
                    offsets.Add((int)Reflection.GetFieldOffsetNested<Stats>(path, '.'));
                }
            }

            return offsets;
        }

        /// <summary>
        /// This check gates all three scans. Only int, uint and float fields qualify; a field of
        /// any other type is skipped everywhere.
        /// </summary>
        public static bool IsSupportedStatField(FieldInfo field)
        {
            Type type = field.FieldType;
            return type == typeof(int) || type == typeof(uint) || type == typeof(float);
        }

        /// <summary>
        /// Puts a space before an uppercase letter that follows a non-uppercase one, and before a
        /// digit that follows a non-digit, then capitalizes the first character. Runs of capitals
        /// stay joined: "XEnemiesNeededForTimerBoost" gives "XEnemies Needed For Timer Boost".
        /// </summary>
        static string NicifyFieldName(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return string.Empty;

            // Each source character adds itself and at most one space, and no space goes before
            // the first, so twice the length always fits.
            Span<char> buffer = stackalloc char[fieldName.Length * 2];
            int length = 0;
            for (int i = 0; i < fieldName.Length; i++)
            {
                char current = fieldName[i];
                if (i > 0
                    && ((char.IsUpper(current) && !char.IsUpper(fieldName[i - 1]))
                        || (char.IsDigit(current) && !char.IsDigit(fieldName[i - 1]))))
                {
                    buffer[length++] = ' ';
                }

                // length is incremented before the right side is evaluated, so length == 1 holds
                // only for the first character, which gets upper-cased. A leading '_' is left as
                // it is.
                buffer[length++] = length == 1 ? char.ToUpperInvariant(current) : current;
            }

            return new string(buffer[..length]);
        }

        public readonly string FieldName => _fieldName;

        public readonly int ResolvedStatIndex
        {
            get
            {
                // Looking up by path lets an authored StatType follow its field when the layout
                // changes. With no path, or a path missing from the table, the stored statIndex is
                // used as it stands.
                return !string.IsNullOrEmpty(_fieldName) && _offsetsByFieldName.TryGetValue(_fieldName, out var index)
                    ? index
                    : statIndex;
            }
        }

        /// <summary>
        /// Revalidates the authored `_fieldName` against the current `Stats`
        /// layout and restores the canonical numeric `statIndex`.
        /// </summary>
        public int Validate() => statIndex = (int)Reflection.GetFieldOffsetNested<Stats>(_fieldName, '.');

        /// <summary>
        /// Tests the resolved offset. A StatType whose offset is not a float field is treated as an
        /// integer by Add and Multiply.
        /// </summary>
        public readonly bool IsFloat => _floatOffsets.Contains(ResolvedStatIndex);

        /// <summary>
        /// Hash and equality both use ResolvedStatIndex. Two StatTypes with different paths or
        /// stored indices are therefore equal, and hash alike, whenever they resolve to the same
        /// offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly override int GetHashCode() => ResolvedStatIndex.GetHashCode();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(StatType other) => ResolvedStatIndex == other.ResolvedStatIndex;

        /// <summary>
        /// Anything that is not a boxed StatType, including null, compares unequal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly override bool Equals(object other) => other is StatType o && Equals(o);
    }
}
