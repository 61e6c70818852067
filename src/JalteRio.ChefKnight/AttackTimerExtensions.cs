/*
 * Adds Percentage to attack timers, which divides the current timer value by the total time; for
 * example, 1.5 of 3 gives 0.5.
 */
using System.Runtime.CompilerServices;

namespace JalteRio.ChefKnight
{
    public static class AttackTimerExtensions
    {
    #region Methods: Public
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Percentage( this IAttackTimer timer )
        {
            return timer.CurrentTimer / timer.TotalTime;
        }
    #endregion
    }
}
