/*
 * Bundles a skill node with the shared array of saved levels, and adds extension queries used by
 * the skill tree UI. The queries cover a node's level, whether it is bought, buyable, visible or
 * maxed, whether the next level is affordable, and its icon. Levels are read from the array using
 * the node as the index. A level above zero means bought. A node counts as buyable when it has no
 * parent or its parent is bought. Purchasing is delegated to PurchaseSkill, together with the same
 * level array.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Progression;
using UnityEngine;

namespace JalteRio.ChefKnight.UI.SkillTree
{
	public struct SkillViewData
	{
		public Tree<Skill>.NodeHandle skillNode;
		/// <summary>
		/// Shared with the caller and not copied, so a purchase through TryPurchase changes the
		/// levels seen by every view using this array.
		/// </summary>
		public byte[] currentLevels;

		public SkillViewData(Tree<Skill>.NodeHandle skillNode, byte[] currentLevels)
		{
			this.skillNode = skillNode;
			this.currentLevels = currentLevels;
		}
	}

	public static class SkillViewExtensions
	{
		public static byte GetLevel(this in SkillViewData skillView, Tree<Skill>.NodeHandle node)
		{
			return skillView.currentLevels[node];
		}
		public static byte GetLevel(this in SkillViewData skillView)
		{
			return GetLevel(in skillView, skillView.skillNode);
		}

		public static bool Visible(this in SkillViewData skillView, Tree<Skill>.NodeHandle grandParent, Tree<Skill>.NodeHandle parent)
		{
			// Visible when the node can be bought now, when the node has no grandparent, or when
			// the grandparent is bought. This shows the tier one step beyond what can be bought.
			return Buyable(in skillView, parent) || !grandParent || (grandParent && Bought(in skillView, grandParent));
		}
		public static bool Bought(this in SkillViewData skillView, Tree<Skill>.NodeHandle node)
		{
			return GetLevel(in skillView, node) > 0;
		}
		public static bool Buyable(this in SkillViewData skillView, Tree<Skill>.NodeHandle parent)
		{
			// A node without a parent is a root and can always be bought.
			return !parent || (parent && Bought(in skillView, parent));
		}

		public static bool Affordable(this in SkillViewData skillView)
		{
			// The current level selects the next level's cost. For example, level 1 reads
			// `costPerLevel[1]`. This expects a skill that is not yet fully bought.
			return PlayerInventory.Instance.CanAfford(skillView.skillNode.Value.costPerLevel[GetLevel(in skillView)]);
		}

		public static bool FullyBought(this in SkillViewData skillView)
		{
			return GetLevel(in skillView) >= skillView.skillNode.Value.Levels;
		}

		public static Sprite GetIcon(this in SkillViewData skillView)
		{
			return skillView.skillNode.Value.icon;
		}

		public static bool TryPurchase(this in SkillViewData skillView)
		{
			return PurchaseSkill.TryPurchaseSkill(skillView.skillNode, skillView.currentLevels);
		}
	}
}
