/*
 * Tracks lock-on as a freshness stamp: RefreshLockOn records Time.time, and IsLockedOn stays true
 * only for a short window after that.
 */
using System.Runtime.CompilerServices;
using UnityEngine;


namespace JalteRio.ChefKnight
{
    public static class LockOnAbleExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void RefreshLockOn(this ILockOnAble lockOn)
        {
            lockOn.LastLockOnTime = Time.time;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsLockedOn(this ILockOnAble lockOn)
        {
            // With fixedDeltaTime 0.02 the window is 0.03 s; the 0.01 floor only applies when
            // fixedDeltaTime is below about 0.0067.
            float window = Mathf.Max(0.01f, Time.fixedDeltaTime * 1.5f);
            return (Time.time - lockOn.LastLockOnTime) < window;
        }
    }
}
