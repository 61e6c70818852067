/*
 * Buys the next level of a skill-tree node. The parent must have at least one level, the node must
 * be below its level count, and the inventory must cover the next level's price. On success the
 * price is taken from PlayerInventory and the level is raised in the caller's span. Then
 * OnSkillPurchased fires, gameplay statistics record the purchase and a save is requested.
 */
using System;
using System.Runtime.CompilerServices;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;

namespace JalteRio.ChefKnight.Progression
{
    public static class PurchaseSkill
    {
        public static event Action<Event> OnSkillPurchased;

        public static bool TryPurchaseSkill(this Tree<Skill>.NodeHandle skill, Span<byte> currentLevels)
        {
            static bool ParentUnlocked(Tree<Skill>.NodeHandle parent, ReadOnlySpan<byte> CurrentLevels)
            {
                // A node with no parent, where the handle converts to false, always passes.
                // Otherwise the parent needs level 1 or more.
                return !parent || (parent && CurrentLevels[parent] > 0);
            }

            // Taken by ref so the increment below writes straight into currentLevels.
            ref var currentLevel = ref currentLevels[skill.index];
            // The max-level check must come before CanAfford. CanAfford indexes costPerLevel with
            // the current level, which would be out of range once the level equals Levels.
            if (!ParentUnlocked(skill.Parent, currentLevels) || IsMaxLevel(currentLevel) || !CanAfford(skill, currentLevels))
            {
                return false;
            }

            ref var nextLevelPrice =
                ref skill.Value
                    .costPerLevel[currentLevel]; // Safe as we check for max level

            ref var playerInventory = ref PlayerInventory.Instance;
            playerInventory[nextLevelPrice.obj] -= nextLevelPrice.stacks;

            var oldLevel = currentLevel;
            var newLevel = ++currentLevel;
            OnSkillPurchased?.Invoke(new Event(skill, oldLevel, newLevel, nextLevelPrice.obj,
                nextLevelPrice.stacks));
            
            MMSingleton<GameManager>.Instance.GameplayStatistics.RegisterSkillBought();
            SaveDataHandler.Instance.RequestSave(1.5f);
            
            return true;

            bool IsMaxLevel(byte level) => level >= skill.Value.Levels;
        }

        public static bool CanAfford(this Tree<Skill>.NodeHandle skill, ReadOnlySpan<byte> CurrentLevels)
        {
            return PlayerInventory.Instance.CanAfford(skill.Value.costPerLevel[CurrentLevels[skill.index]]);
        }

        /// <summary>
        /// Snapshot of one purchase: the node, the level before and after, and the resource and
        /// amount spent.
        /// </summary>
        public readonly struct Event
        {
            public readonly Tree<Skill>.NodeHandle skill;
            public readonly Resource spentResource;
            public readonly ulong spentAmount;
            public readonly byte oldLevel;
            public readonly byte newLevel;

            public Event(Tree<Skill>.NodeHandle skill, byte oldLevel, byte newLevel, Resource spentResource,
                ulong spentAmount)
            {
                this.skill = skill;
                this.oldLevel = oldLevel;
                this.newLevel = newLevel;
                this.spentResource = spentResource;
                this.spentAmount = spentAmount;
            }
        }
    }
}
