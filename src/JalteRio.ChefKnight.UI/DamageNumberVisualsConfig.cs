/*
 * A ScriptableObject asset holding the colors and the scale and duration multipliers for floating
 * damage numbers, exposed through Visual. Visual returns the struct by value, so changing the
 * returned copy does not change the asset.
 */
using System;
using UnityEngine;

namespace JalteRio.ChefKnight.UI;

[CreateAssetMenu(menuName = "ScriptableObject/UI/DamageNumberVisuals", fileName = "NewDamageNumberVisuals", order = 1)]
public class DamageNumberVisualsConfig : ScriptableObject {

    [SerializeField] private Visuals _visuals;
    public Visuals Visual => _visuals;

    [Serializable] public struct Visuals {

        /// <summary>
        /// Text shown in place of a number when a hit is dodged.
        /// </summary>
        public const string DODGED = "Dodged";

        // Regular damage
        [SerializeField] public Color damageColor;
        /// <summary>
        /// Min(0) keeps the multipliers non-negative when they are edited in the inspector.
        /// </summary>
        [SerializeField, Min(0)] public float damageScaleMultiplier;
        [SerializeField, Min(0)] public float damageDurationMultiplier;

        // Damage crit
        [SerializeField] public Color critColor;
        [SerializeField, Min(0)] public float critScaleMultiplier;
        [SerializeField, Min(0)] public float critDurationMultiplier;
        
        // Dodge event
        [SerializeField] public Color dodgedColor;

        // Player injuries
        [SerializeField] public Color playerInjuryColor;
        [SerializeField] public Color playerHealColor;

        // Elemental
        [SerializeField] public Color fireDamageColor;
        [SerializeField] public Color coldDamageColor;
        [SerializeField] public Color shockDamageColor;
    }
}
