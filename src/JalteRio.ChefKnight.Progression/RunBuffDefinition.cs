/*
 * Asset describing a run buff's icon, tint and stat type, and formatting buff amounts for display.
 * RunBuffReward pairs a definition with an amount stored as int or float, depending on whether
 * that stat type is float.
 */
using System;
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
    [CreateAssetMenu(fileName = "RunBuff", menuName = "Game/Run Buff")]
    public class RunBuffDefinition : ScriptableObject
    {
        public enum AmountDisplayMode
        {
            WholeNumber,
            OneDecimal,
            TwoDecimals
        }

        [SerializeField] private Sprite _icon;
        [SerializeField] private Color _tint = Color.white;
        [SerializeField] private StatType _statType;
        [SerializeField] private bool _alwaysShowSign = true;
        [SerializeField] private AmountDisplayMode _displayMode = AmountDisplayMode.WholeNumber;

        public Sprite Icon => _icon;

        public Color Tint => _tint;

        public StatType StatType => _statType;

        private void OnValidate()
        {
            _statType.Validate();
        }

        /// <summary>
        /// Example: an int stat with -2.6 rounds to -3 and shows "-3". A float stat in OneDecimal
        /// mode with -0.04 formats as "0.0". That trims to nothing, so no minus is added, and the
        /// result is "+0.0" when _alwaysShowSign is set or "0.0" when not. An exact zero without
        /// _alwaysShowSign returns early.
        /// </summary>
        public string FormatAmount(float amount)
        {
            var amountToUse = _statType.IsFloat ? amount : Mathf.RoundToInt(amount);
            var absoluteAmount = Mathf.Abs(amountToUse);
            var formattedAmount = _displayMode switch
            {
                AmountDisplayMode.TwoDecimals => absoluteAmount.ToString("0.00"),
                AmountDisplayMode.OneDecimal => absoluteAmount.ToString("0.0"),
                _ => Mathf.RoundToInt(absoluteAmount).ToString()
            };

            if (Mathf.Approximately(amountToUse, 0f) && !_alwaysShowSign) return formattedAmount;

            return amountToUse switch
            {
                < 0f when formattedAmount.Trim('0', '.', ',').Length > 0 => $"-{formattedAmount}",
                _ when !_alwaysShowSign => formattedAmount,
                _ => $"+{formattedAmount}"
            };
        }
    }

    [Serializable]
    public struct RunBuffReward
    {
        public RunBuffDefinition definition;
        public int amountInt;
        public float amountFloat;

        /// <summary>
        /// Uses Unity's object truthiness, so an unassigned or destroyed definition makes the
        /// reward invalid and Amount 0.
        /// </summary>
        public readonly bool IsValid => definition;

        public readonly float Amount => definition
            ? definition.StatType.IsFloat
                ? amountFloat
                : amountInt
            : 0f;

        public readonly bool HasNonZeroAmount()
        {
            if (!definition)
            {
                return false;
            }

            // Only the field matching the stat type is checked; the other one is ignored.
            return definition.StatType.IsFloat ? !Mathf.Approximately(amountFloat, 0f) : amountInt != 0;
        }
    }
}
