/*
 * Asset of fixed main weapon values: an unlock range multiplier, cone angles in degrees, a melee
 * cone range, and a layer mask whose default ~0 selects every layer.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu( fileName = "MainWeaponHardConfig", menuName = "Game/Weapon Data" )]
    public class MainWeaponHardConfig : ScriptableObject
    {
        public float unlockRangeMultiplier = 1.1f;
        [Tooltip("Cone angle in degrees. 360 means full circle")]
        public float coneAngle = 60.0f;
        [Header("Melee Cone Weapon")]
        public float meleeConeRange = 5.0f;
        public float meleeConeAngle = 60.0f;
        [Tooltip("Physics layers to scan for suckable targets")]
        public LayerMask targetAbleLayers = ~0;
    }
}
