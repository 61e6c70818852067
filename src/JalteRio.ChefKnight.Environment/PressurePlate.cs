/*
 * Fires the linked projectile hazard when any collider enters the trigger, as long as the plate is
 * enabled and a run round is in progress and not exiting the dungeon. It then raises
 * ProjectileFired.
 */
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight.Environment
{
    public class PressurePlate : MonoBehaviour
    {
        public event UnityAction ProjectileFired;
        
        [SerializeField]
        private FireProjectileHazard _fireProjectile;
        private void OnTriggerEnter2D(Collider2D other)
        {
            // Unity still delivers trigger messages to disabled behaviours, so the enabled check
            // is what lets disabling the plate block firing.
            if(!enabled ||
               !MMSingleton<RunManager>.HasInstance || 
               !MMSingleton<RunManager>.Instance.RoundInProgress ||
               MMSingleton<RunManager>.Instance.IsExitingDungeon) return;

            _fireProjectile.FireProjectile(MMSingleton<RunManager>.Instance.LevelOverCancellationToken).Forget();
            // The event fires right away, not after the projectile finishes, because
            // FireProjectile is not awaited.
            ProjectileFired?.Invoke();
        }
    }
}
