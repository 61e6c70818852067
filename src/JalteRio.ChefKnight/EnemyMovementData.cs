/*
 * Movement tuning for enemies, read on every physics step.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu(fileName = "EnemyData", menuName = "Game/Enemy Movement Data")]
    public class EnemyMovementData : ScriptableObject
    {
        [Tooltip("Baseline crawl speed. The slime never goes below this.")]
        public float baseSpeed = 3f;

        [Tooltip("How quickly velocity approaches the target each physics step.")]
        public float acceleration = 5f;

        public float slowdownDuration = 0.3f;
        /// <summary>
        /// Multiplies baseSpeed while slowed, so 3 becomes 0.3 with the defaults.
        /// </summary>
        public float slowdownMovementMultiplier = 0.1f;
    }
}
