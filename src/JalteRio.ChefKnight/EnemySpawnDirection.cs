/*
 * Gives the enemy a random move direction on Awake and again on every spawn.
 */
using JalteRio.Utils.Extensions;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(BasicEnemy), typeof(EnemyMovement))]
    public class EnemySpawnDirection : MonoBehaviour
    {
        [SerializeField] private BasicEnemy _enemy;
        [SerializeField] private EnemyMovement _movement;

        private void Awake()
        {
            SetMoveDirection();

            if (_enemy)
            {
                _enemy.OnSpawn += SetMoveDirection;
            }
        }

        private void OnDestroy()
        {
            if (_enemy)
            {
                _enemy.OnSpawn -= SetMoveDirection;
            }
        }

        private void SetMoveDirection()
        {
            if (_movement)
            {
                // The argument spans a full circle, so any heading can be chosen.
                _movement.CurrentMoveDirection = RandomExtensions.GetRandomDirection2DRad(Mathf.PI * 2);
            }
        }
    }
}
