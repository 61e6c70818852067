/*
 * When its BasicEnemy dies, passes the enemy's configured drops, the animation, its current
 * position and the launch direction to DropLootHelper.DropEnemyIngredientDrops.
 */
using UnityEngine;
using JalteRio.ChefKnight.Economy;
using DropLootHelper = JalteRio.ChefKnight.Economy.DropLoot;

namespace JalteRio.ChefKnight {
	[RequireComponent(typeof(BasicEnemy))]
	public class DropLootEnemy : MonoBehaviour {
		[SerializeField] private BasicEnemy _enemy;
		[SerializeField] private DropLootAnimation _animation;
		[SerializeField] private float _launchDirection = 90f;

		private void OnEnable() {
			// Subscribing only while enabled keeps a disabled dropper from reacting to deaths.
			_enemy.OnDeath += DropLoot;
		}

		private void OnDisable() {
			_enemy.OnDeath -= DropLoot;
		}

		private void DropLoot(IKillable killable) {
			DropLootHelper.DropEnemyIngredientDrops(
				_enemy.Data.Drops,
				_animation,
				transform.position,
				_launchDirection
			);
		}
	}
}
