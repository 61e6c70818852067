/*
 * Unlocks game content at runtime: every biome, every recipe, and the skill tree. For skills, it
 * first grants the resources that all unbought skill levels would cost. It then sets each skill's
 * level to the number of entries in its per-biome cost list that fall at or before Biome4. Each
 * step returns early when its manager, save handler or skill tree is absent. Skill level edits go
 * through MutateSkillLevels, which resizes and clamps the saved level array, reloads player stats,
 * re-assigns the tree views and saves.
 */
using System.Linq;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using UnityEngine;

namespace JalteRio.ChefKnight.UI.Settings
{
	using SkillTree = JalteRio.ChefKnight.Progression.SkillTree;

	public partial class UnlockEverything : MonoBehaviour
	{
		public void OnUnlockEverythingButtonPressed()
		{
			UnlockAllBiomes();
			UnlockAllDishes();

			// Costs are computed from the saved levels before they are raised. Doing the two skill
			// steps in the other order would grant fewer resources.
			if (TryGetRuntimeSkillTree(out SkillTree skillTree))
			{
				AddRemainingSkillCosts(skillTree, true);
				MaxSkillsThroughBiome(skillTree, SkillPlannedBiomeStage.Biome4);
			}
		}

		private static bool UnlockAllBiomes(bool invokeCheated = true)
		{
			if (!GameManager.HasInstance)
				return false;

			GameManager.Instance.UnlockAllBiomes();
			
			return true;
		}

		private static bool UnlockAllDishes(bool invokeCheated = true)
		{
			if (!KitchenManager.HasInstance)
				return false;

			// Index of the last recipe. For example, 5 recipes give 4, and an empty list gives 0.
			int highestIndex = Mathf.Max(0, KitchenManager.Instance.Recipes.Length - 1);
			SaveDataHandler.Instance.data.SetLatestUnlockedRecipeIndex(highestIndex);

			if (RecipeSelector.HasInstance)
			{
				RecipeSelector.Instance.OnNewRecipesUnlocked();
			}

			// Includes inactive buttons, so buttons in closed menus also show the new unlocks.
			foreach (var selectionButton in FindObjectsByType<RecipeSelectionButton>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				selectionButton.RefreshVisuals();
			}

			return true;
		}

		private static bool TryGetRuntimeSkillTree(out SkillTree skillTree)
		{
			// Returns the first tree that has a View. Because no sort order is requested, the
			// choice is unspecified when several exist.
			var trees = FindObjectsByType<UI.SkillTree.SkillTree>(FindObjectsInactive.Include, FindObjectsSortMode.None);

			foreach (var tree in trees)
			{
				if (!tree.View)
					continue;

				skillTree = tree.View;
				return true;
			}

			skillTree = null;
			return false;
		}

		private static void MaxSkillsThroughBiome(SkillTree skillTree, SkillPlannedBiomeStage maxBiomeStage)
		{
			// The enum's default value means "no stage", and nothing is changed.
			if (maxBiomeStage == default)
				return;

			MutateSkillLevels(skillTree, (tree, levels, _) =>
			{
				foreach (var skillNode in tree)
				{
					var skill = skillNode.Value;
					// The level becomes the number of cost entries planned at or before the given
					// stage, compared by enum value. For example, three entries with two of them
					// at or before Biome4 give level 2. The clamp after the mutation still caps
					// this at the skill's level count.
					byte maxAllowedLevel = (byte) skill.costPerBiomeStage.Count(plannedBiome => plannedBiome <= maxBiomeStage);
					levels[skillNode.index] = maxAllowedLevel;
				}
			}, Tree<Skill>.NodeHandle.Invalid);
		}

		// Grants the resources that the skill levels not yet bought would cost.
		private static bool AddRemainingSkillCosts(SkillTree skillTree, bool invokeCheated = true)
		{
			if (!skillTree || !SaveDataHandler.Instance)
				return false;

			byte[] levels = SaveDataHandler.Instance.data.skillLevels;
			var costs = new System.Collections.Generic.Dictionary<Resource, ulong>();
			foreach (var skillNode in skillTree)
			{
				var costPerLevel = skillNode.Value.costPerLevel;
				// A missing or too short level array counts as level 0, so every level of that
				// skill is costed.
				int level = levels != null && skillNode.index < levels.Length ? levels[skillNode.index] : 0;
				// Walks the levels from the current one up to the last one, adding each level's
				// stack count to a running sum per resource. Entries without a resource object are
				// skipped.
				for (; costPerLevel != null && level < costPerLevel.Length; level++)
				{
					var cost = costPerLevel[level];
					if (cost.obj)
						costs[cost.obj] = (costs.TryGetValue(cost.obj, out ulong sum) ? sum : 0UL) + cost.stacks;
				}
			}

			GrantResources(costs);
			return costs.Count > 0;
		}

		private static bool GrantResources(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Resource, ulong>> resources)
		{
			foreach (var entry in resources)
			{
				TryAddResource(entry.Key, entry.Value);
			}
			return false;
		}

		private static bool TryAddResource(Resource resource, ulong amount)
		{
			// Null resources and zero amounts are skipped.
			if (!resource || amount == 0UL)
				return false;

			PlayerInventory.TryAddAndReveal(resource, amount);
			return true;
		}

		private static void MutateSkillLevels(SkillTree skillTree, System.Action<SkillTree, byte[], Tree<Skill>.NodeHandle> mutation, Tree<Skill>.NodeHandle selectedSkillNode)
		{
			if (!skillTree || !SaveDataHandler.Instance)
				return;

			var data = SaveDataHandler.Instance.data;
			// The array is sized before clamping, because ClampSkillLevels indexes it by every
			// node.
			data.EnsureSkillLevelsSize(skillTree.Count);
			// Clamping before the mutation gives it valid levels to start from. Clamping after
			// caps whatever the mutation wrote.
			ClampSkillLevels(skillTree, data.skillLevels);
			mutation(skillTree, data.skillLevels, selectedSkillNode);
			ClampSkillLevels(skillTree, data.skillLevels);
			
			if (PlayerStatsManager.Instance)
			{
				PlayerStatsManager.Instance.ReloadStats();
			}

			RefreshSkillTreeViews();
			SaveDataHandler.Instance.Save();
		}

		/// <summary>
		/// Lowers any level above the number of entries in the skill's per-level cost list.
		/// </summary>
		private static void ClampSkillLevels(SkillTree skillTree, byte[] levels)
		{
			foreach (var skillNode in skillTree)
			{
				var maxLevel = (byte) GetSkillLevelCount(skillNode);
				if (levels[skillNode.index] > maxLevel)
					levels[skillNode.index] = maxLevel;
			}
		}

		private static void RefreshSkillTreeViews()
		{
			var trees = FindObjectsByType<UI.SkillTree.SkillTree>(FindObjectsInactive.Include, FindObjectsSortMode.None);
			foreach (var tree in trees)
			{
				if (!tree.View)
					continue;
			
				var view = tree.View;
				// Re-assigns each non-null View to itself.
				tree.View = view;
			}
		}

		private static int GetSkillLevelCount(Tree<Skill>.NodeHandle skillNode)
		{
			// An invalid handle or a null cost list counts as zero levels.
			return skillNode && skillNode.Value.costPerLevel != null ? skillNode.Value.costPerLevel.Length : 0;
		}
	}
}
