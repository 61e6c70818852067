/*
 * Each physics step, pulls the rigidbody's velocity toward the current move direction times the
 * base speed. Speed is cut for a short window after the enemy takes damage, and the direction is
 * steered by carnivorous plant avoidance.
 */
using JalteRio.ChefKnight.Environment;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(BasicEnemy))]
    public class EnemyMovement : MonoBehaviour
    {
        [Header("Refs")] [SerializeField] private Rigidbody2D rb;
        [SerializeField] private BasicEnemy enemy;

        public Vector2 CurrentMoveDirection
        {
            get => _moveDir;
            // The setter normalizes the value, so callers may pass any length; a zero vector stays
            // zero and stops the enemy.
            set => _moveDir = value.normalized;
        }

        private Vector2 _moveDir = Vector2.right;

        private void OnDisable()
        {
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        private void FixedUpdate()
        {
            EnemyMovementData data = enemy.Data.MovementData;

            float GetEffectiveSpeedMultiplier()
            {
                // Example: with a duration of 0.3 and damage taken at t = 10, the enemy is slowed
                // until t = 10.3.
                bool isSlowed = Time.time <= enemy.LastDamageTime + data.slowdownDuration;
                return math.select(1f, data.slowdownMovementMultiplier, isSlowed);
            }

            // Example: an acceleration of 5 with a 0.02 step closes 10 percent of the gap per
            // step; Vector2.Lerp clamps alpha at 1.
            float alpha = data.acceleration * Time.fixedDeltaTime;

            if (CarnivorousPlantAvoidanceSource.TryAdjustDirection(rb.position, _moveDir,
                    out Vector2 avoidedDirection))
            {
                // The adjusted direction is stored, so it persists into later steps.
                _moveDir = avoidedDirection;
            }

            Vector2 targetVelocity =
                data.baseSpeed * GetEffectiveSpeedMultiplier() * _moveDir;
            rb.linearVelocity = Vector2.Lerp(rb.linearVelocity, targetVelocity, alpha);
        }
    }
}
