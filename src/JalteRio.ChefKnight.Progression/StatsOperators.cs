/*
 * Applies a skill's stat delta to Stats in place, and scales a delta by a small count. Each picks
 * the float or integer slot from the stat's type.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

namespace JalteRio.ChefKnight.Progression
{
    public static partial class StatsExtensions
    {
        public static void Add(this ref Stats lhs, Skill.StatDelta rhs)
        {
            if (rhs.statType.IsFloat)
			{
				lhs.GetRef<float>(rhs) += rhs.statFloat;
			}
			else
			{
				// uint stats also go through this int path.
				lhs.GetRef<int>(rhs) += rhs.statInt;
			}
		}

		public static void Multiply(this ref Skill.StatDelta lhs, byte rhs)
		{
			if (lhs.statType.IsFloat)
				lhs.statFloat *= rhs;
			else
				lhs.statInt *= rhs;
		}
	}
}
