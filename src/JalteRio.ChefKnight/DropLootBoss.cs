/*
 * When a boss dies, grants one unit of its first configured drop resource to the current round's
 * collected resources. This happens only when a next biome exists and is not yet unlocked in save
 * data. If no drop has a valid resource, it logs a warning and grants nothing.
 */
using UnityEngine;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using DropLootHelper = JalteRio.ChefKnight.Economy.DropLoot;
using MoreMountains.Tools;

namespace JalteRio.ChefKnight {
	[RequireComponent(typeof(BasicEnemy))]
	public class DropLootBoss : MonoBehaviour {
		[SerializeField] private BasicEnemy _enemy;
		[SerializeField] private DropLootAnimation _animation;
		[SerializeField] private float _launchDirection = 90f;

		private void OnEnable() {
			_enemy.OnDeath += DropLoot;
		}

		private void OnDisable() {
			_enemy.OnDeath -= DropLoot;
		}

		private void DropLoot(IKillable killable) {
			var gameManager = MMSingleton<GameManager>.Instance;
			int selectedBiome = gameManager.BiomeSelection.SelectedBiome;
			// An index at or past Count − 1 means there is no next biome: with 3 biomes, index 2
			// grants nothing.
			bool isLastInBiome = selectedBiome >= gameManager.BiomesConfig.Count - 1;

			if (!isLastInBiome) {
				if (!SaveDataHandler.Instance.data.GetBiomeUnlocked(selectedBiome + 1)) {
					Resource resource = null;
					foreach (DropLootHelper.DropProfile profile in _enemy.Data.Drops) {
						if (!profile.resource) {
							continue;
						}

						resource = profile.resource;
						break;
					}

					if (!resource) {
						Debug.LogWarning($"Boss '{name}' has no valid drop resource configured for biome unlock rewards.", this);
						return;
					}

					MMSingleton<RunManager>.Instance.ResourcesCollectedInRound
						.TryAdd<ItemUnion>((ItemUnion)resource, 1);
				}
			}
		}
	}
}
