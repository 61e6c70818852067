/*
 * Fills a skill tooltip with a title, a description carrying a formatted "value" variable, an
 * optional row comparing the stat now and after the next level, and the next level's cost. The
 * comparison row tries a configured percentage format first, then a normalized percentage or plain
 * value, through helpers that share one ComparisonText by ref. At max level the comparison shows
 * only the current value, and the cost shows a grey max-level label. While enabled, the view
 * re-colours the cost whenever the inventory changes.
 */
using System.Text;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public partial class TooltipView : UIBehaviour
    {
        private const string INT_FORMAT = "N0";
        private const string FLOAT_FORMAT = "0.##";
        private const string TO = " -> ";
        private const string MOVEMENT_SPEED_STAT_FIELD_NAME = "player.movementSpeed";
        private const string DESCRIPTION_VALUE_VARIABLE_NAME = "value";
        /// <summary>
        /// Percentages are rounded to steps of 0.005, which displays as the nearest 0.5%.
        /// </summary>
        private const float DESCRIPTION_PERCENT_ROUNDING_STEP = 0.005f;

        [SerializeField] private LocalizedString _maxLevel;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private LocalizeStringEvent description;
        [SerializeField] private TMP_Text statValueComparison;
        [SerializeField] private TMP_Text cost;
        [SerializeField] private GameObject costIconParent;
        [SerializeField] private Image costIcon;
        [SerializeField] private Transform layoutGroupTransform;
        [SerializeField] private MMF_Player mmfOnPurchase;
        /// <summary>
        /// Stored by SetData, so that inventory changes can refresh the cost without the caller.
        /// </summary>
        private Tree<Skill>.NodeHandle _skillHandle;
        private byte _currentLevel;
        /// <summary>
        /// Margins for the cost text: room for the icon when a price is shown, none for the
        /// max-level label.
        /// </summary>
        private readonly Vector4 _originalCostTextOffsets = new Vector4(40f, 0f, 15f, 0f);
        private readonly Vector4 _maxLevelCostTextOffsets = new Vector4(0f, 0f, 0f, 0f);

        /// <summary>
        /// Passed by ref so every append helper writes into one builder. baseValue is the stat with
        /// this skill's current levels removed.
        /// </summary>
        private struct ComparisonText
        {
            public StringBuilder sb;
            public bool maxLevel;
            public float baseValue;
        }

        public void SetData(Tree<Skill>.NodeHandle skill, byte stacks)
        {
            _skillHandle = skill;
            _currentLevel = stacks;
            ref Skill value = ref skill.Value;
            // The skill counts as maxed once the stack count reaches its level count.
            bool maxLevel = stacks >= value.Levels;

            titleText.text = value.name.GetLocalizedString();
            // Sets the "value" smart-string variable before the string is assigned and refreshed,
            // so the description renders with it.
            value.description[DESCRIPTION_VALUE_VARIABLE_NAME] = new StringVariable { Value = FormatDescriptionValue(in value) };
            description.StringReference = value.description;
            description.RefreshString();
            RefreshStatValueComparison(in value, maxLevel);
            RefreshCost(in value, maxLevel);
        }

        private void OnResourceChanged(ItemUnion item, ulong stacks)
        {
            // Runs only when a skill handle is set, and recomputes the max-level check from the
            // stored level.
            if (_skillHandle)
            {
                RefreshCost(in _skillHandle.Value, _currentLevel >= _skillHandle.Value.Levels);
            }
        }

        private static string FormatDescriptionValue(in Skill skill)
        {
            if (!skill.stat.statType.IsFloat)
            {
                return skill.stat.statInt.ToString(INT_FORMAT);
            }

            // A float whose description contains '%' is scaled to a percentage: 0.123 rounds to
            // 0.125 and shows as "12.5". Without '%', the raw value is shown, as in "0.12".
            return UsesPercentageDescription(in skill)
                ? (RoundSkillPercentageValue(skill.stat.statFloat) * 100f).ToString(FLOAT_FORMAT)
                : skill.stat.statFloat.ToString(FLOAT_FORMAT);
        }

        // Green row: the player's stat now and after the next level (only now at max level).
        private void RefreshStatValueComparison(in Skill skill, bool maxLevel)
        {
            var comparison = new ComparisonText { sb = new StringBuilder(), maxLevel = maxLevel };
            bool shown = false;
            if (!ShouldHideStatValueComparison(in skill) && PlayerStatsManager.Instance)
            {
                Stats stats = PlayerStatsManager.Instance.Stats;
                StatType statType = skill.stat.statType;
                if (statType.IsFloat)
                {
                    float before = stats.GetRef<float>(statType);
                    float delta = skill.stat.statFloat;
                    bool percentage = UsesNormalizedPercentageDisplay(in skill);
                    // For example, a stat of 1.3 with a delta of 0.1 at level 3 gives a baseValue
                    // of 1.0.
                    comparison.baseValue = before - delta * _currentLevel;
                    shown = TryAppendConfiguredPercentageComparison(ref comparison, in skill, before, before + delta)
                            || (percentage && !skill.showRealBasePercentageValueComparison
                                ? TryAppendFloatComparison(ref comparison, delta * _currentLevel, delta * (_currentLevel + 1), true, true)
                                : TryAppendFloatComparison(ref comparison, before, before + delta, percentage, percentage));
                }
                else
                {
                    int before = stats.GetRef<int>(statType);
                    comparison.baseValue = before - skill.stat.statInt * _currentLevel;
                    shown = TryAppendConfiguredPercentageComparison(ref comparison, in skill, before, before + skill.stat.statInt)
                            || TryAppendIntComparison(ref comparison, before, before + skill.stat.statInt);
                }
            }

            // The row stays hidden when no helper appended anything, including when the values
            // before and after are equal.
            statValueComparison.text = comparison.sb.ToString();
            statValueComparison.gameObject.SetActive(shown);
        }

        private static bool TryAppendSkillPercentageComparison(ref ComparisonText comparison, in Skill skill,
            float before, float after)
        {
            // Shows absolute percentages only for float stats flagged to show the real base;
            // otherwise the change is shown relative to baseValue.
            return skill.showRealBasePercentageValueComparison && skill.stat.statType.IsFloat
                ? TryAppendPercentComparison(ref comparison, before, after)
                : TryAppendRelativePercentComparison(ref comparison, before, after, comparison.baseValue);
        }

        protected override void OnEnable()
        {
            // Subscribes only while visible; OnDisable unsubscribes and resets the layout group's
            // scale and rotation.
            PlayerInventory.Instance.InventoryChanged += OnResourceChanged;
        }

        protected override void OnDisable()
        {
            PlayerInventory.Instance.InventoryChanged -= OnResourceChanged;
            layoutGroupTransform.localScale = Vector3.one;
            layoutGroupTransform.localRotation = Unity.Mathematics.quaternion.identity;
        }

        private static bool ShouldHideStatValueComparison(in Skill skill)
        {
            if (skill.hideStatValueComparisonInTooltip)
            {
                return true;
            }

            // These unlock stats never show a comparison row.
            return skill.stat.statType.FieldName switch
            {
                "weapon.hammerUnlocked" => true,
                "weapon.rollingPinUnlocked" => true,
                "weapon.lightningUnlocked" => true,
                "cooking.isSeasoningStationUnlocked" => true,
                "level.enemyWaveSpawningUnlocked" => true,
                _ => false
            };
        }

        private static bool UsesNormalizedPercentageDisplay(in Skill skill)
        {
            if (!skill.stat.statType.IsFloat)
            {
                return false;
            }

            if (skill.stat.statType.FieldName == MOVEMENT_SPEED_STAT_FIELD_NAME)
            {
                return false;
            }

            // Movement speed is excluded before this check; otherwise a '%' in the localized
            // description decides.
            return skill.description.GetLocalizedString().Contains('%');
        }

        private static float RoundSkillPercentageValue(float value)
        {
            // For example, 0.1234 / 0.005 = 24.68, which rounds to 25 and gives 0.125.
            return Mathf.Round(value / DESCRIPTION_PERCENT_ROUNDING_STEP) * DESCRIPTION_PERCENT_ROUNDING_STEP;
        }

        private static bool UsesPercentageDescription(in Skill skill)
        {
            return skill.description.GetLocalizedString().Contains('%');
        }

        private void RefreshCost(in Skill skill, bool maxLevel)
        {
            if (maxLevel)
            {
                cost.margin = _maxLevelCostTextOffsets;
                cost.text = _maxLevel.GetLocalizedString();
                cost.color = Color.grey;
                costIconParent.gameObject.SetActive(false);
                return;
            }
            // The next level's cost is the entry at the current level: level 0 reads the first
            // entry.
            ref StackedObject<Resource> newCost = ref skill.costPerLevel[_currentLevel];
            var playerCount = PlayerInventory.Instance[newCost.obj];
            cost.margin = _originalCostTextOffsets;
            cost.text = CurrencyDisplayFormatter.FormatSkillTreeNodePrice(newCost.stacks);
            // The price is red when the player holds fewer of the resource than it costs.
            cost.color = playerCount < newCost.stacks ? Color.red : Color.gold;
            costIcon.sprite = newCost.obj.Icon;
            costIconParent.gameObject.SetActive(true);
        }

        public void OnPurchase()
        {
            mmfOnPurchase.StopAndPlayFeedbacks();
        }

        void Update()
        {
            // Sets its own scale to MMInvert of the parent's local scale every frame.
            transform.localScale = transform.parent.localScale.MMInvert();
        }

        private static bool TryAppendIntComparison(ref ComparisonText comparison, int before, int after)
        {
            if (before == after)
            {
                return false;
            }

            comparison.sb.Append(before.ToString(INT_FORMAT));
            // At max level, only the current value is written, with no arrow and no next value.
            if (!comparison.maxLevel)
            {
                comparison.sb.Append(TO).Append(after.ToString(INT_FORMAT));
            }

            return true;
        }

        private static bool TryAppendFloatComparison(ref ComparisonText comparison, float before, float after,
            bool showPercentSuffix = false, bool useNormalizedPercentageScale = false)
        {
            if (Mathf.Approximately(before, after))
            {
                return false;
            }

            // Normalized values are rounded and multiplied by 100, so 0.2 displays as "20".
            float displayedBefore = useNormalizedPercentageScale ? RoundSkillPercentageValue(before) * 100f : before;
            float displayedAfter = useNormalizedPercentageScale ? RoundSkillPercentageValue(after) * 100f : after;
            comparison.sb.Append(displayedBefore.ToString(FLOAT_FORMAT)).Append(showPercentSuffix ? "%" : "");
            if (!comparison.maxLevel)
            {
                comparison.sb.Append(TO).Append(displayedAfter.ToString(FLOAT_FORMAT)).Append(showPercentSuffix ? "%" : "");
            }

            return true;
        }

        private static bool TryAppendConfiguredPercentageComparison(ref ComparisonText comparison, in Skill skillToFormat,
            float before, float after)
        {
            // Without the skill's percentage flag this returns false, and the caller falls back to
            // the other formats.
            if (!skillToFormat.showStatValueComparisonAsPercentage)
            {
                return false;
            }

            return TryAppendSkillPercentageComparison(ref comparison, in skillToFormat, before, after);
        }

        private static bool TryAppendPercentComparison(ref ComparisonText comparison, float before, float after)
        {
            if (Mathf.Approximately(before, after))
            {
                return false;
            }

            comparison.sb.Append(FormatPercentage(before));
            if (!comparison.maxLevel)
            {
                comparison.sb.Append(TO).Append(FormatPercentage(after));
            }

            return true;
        }

        private static bool TryAppendRelativePercentComparison(ref ComparisonText comparison, float before, float after,
            float baseValue)
        {
            if (Mathf.Approximately(before, after))
            {
                return false;
            }

            comparison.sb.Append(FormatRelativePercentage(before, baseValue));
            if (!comparison.maxLevel)
            {
                comparison.sb.Append(TO).Append(FormatRelativePercentage(after, baseValue));
            }

            return true;
        }

        internal static string FormatRelativePercentage(float value, float baseValue)
        {
            // With a base of 10 and a value of 12, the result is 0.2, shown as "20%". A base of 0
            // uses the value itself, and negative results show as "0%".
            float relativeValue = Mathf.Approximately(baseValue, 0f) ? value : (value - baseValue) / baseValue;
            return Mathf.Max(0f, RoundSkillPercentageValue(relativeValue) * 100f).ToString(FLOAT_FORMAT) + "%";
        }

        internal static string FormatPercentage(float value)
        {
            // For example, 0.35 shows as "35%", and anything below zero shows as "0%".
            return Mathf.Max(0f, RoundSkillPercentageValue(value) * 100f).ToString(FLOAT_FORMAT) + "%";
        }
    }
}
