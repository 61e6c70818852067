/*
 * Turns skill levels into stat bonuses by scaling each skill's per-level stat delta by its level
 * and adding the result into a Stats value the caller owns.
 */
using System;

namespace JalteRio.ChefKnight.Progression
{
    public static class ApplyTreeEffects
    {
        public static void ApplyEffect(ref Stats stats, in Tree<Skill>.NodeHandle skillNode, byte levelsToAdd)
        {
            // levelsToAdd is a byte, so this check only skips level zero and leaves unbought
            // skills out of the stats.
            if (levelsToAdd <= 0)
            {
                return;
            }

            var statDelta = skillNode.Value.stat;
            statDelta.Multiply(levelsToAdd);
            stats.Add(statDelta);
        }

        public static void ApplyEffectAll(ref Stats stats, SkillTree skillTree, ReadOnlySpan<byte> skillLevels)
        {
            foreach (var skill in skillTree)
            {
                ApplyEffect(ref stats, in skill, skillLevels[skill]);
            }
        }
    }
}
