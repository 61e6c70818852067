/*
 * Turns gameplay events into stat-driven rewards. Start caches the stats, run and player managers
 * and subscribes to enemy deaths, level starts, door openings, bag pickups and rolling pin and
 * staff firing; OnDestroy unsubscribes. Each handler first re-reads the current stats into a
 * cached field, and the adrenaline and damage-buff helpers read that field afterwards. Rewards
 * include adrenaline boosts, added run time, cooldown reductions, health and speed gains, and base
 * damage buffs, and kill counters drive the every-Xth-kill bonuses.
 */
using JalteRio.ChefKnight.Progression;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public class GameplayStatEventManager : MonoBehaviour
    {
        private PlayerStatsManager       _statsManager;
        private RunManager               _runManager;
        private PlayerManager            _playerManager;
        private PlayerMovement           _playerMovement;
        private AdrenalineBoostManager   _adrenalineBoostManager;
        private PlayerHealthManager      _playerHealthManager;
        /// <summary>
        /// Refreshed at the start of every handler; TryActivateAdrenaline reads the boost duration
        /// from it, so it must be refreshed before that call.
        /// </summary>
        private Stats                    _stats;

        /// <summary>
        /// Never reset, so both counts cover this component's lifetime and not a single level.
        /// </summary>
        private int enemiesKilled;
        private int basicEnemiesKilled;

        private void Start()
        {
            _statsManager = PlayerStatsManager.Instance;
            _runManager = MMSingleton<RunManager>.Instance;
            _playerManager = MMSingleton<PlayerManager>.Instance;
            _playerMovement = _playerManager.PlayerMovement;
            _playerHealthManager = _playerManager.PlayerHealthManager;
            _adrenalineBoostManager = _playerManager.AdrenalineBoostManager;
            
            IKillable.OnDeathStatic += OnEnemyKilled;
            RunManager.OnLevelStarted += OnLevelStarted;
            RunManager.OnDoorOpened += OnDoorOpened;
            ResourceBag.OnBagPickUpStatic += OnResourceBagPickup;
            MMSingleton<RollingPinThrower>.Instance.OnRollingPinFired += OnRollingPinFired;
            MMSingleton<SpinningStaffCooldownManager>.Instance.OnStaffFired += OnStaffFired;
            
            // Applies the room-entry boost once at start and fills _stats before any other handler
            // runs.
            OnLevelStarted();
        }
        
        private void OnDestroy()
        {
            IKillable.OnDeathStatic -= OnEnemyKilled;
            RunManager.OnLevelStarted -= OnLevelStarted;
            RunManager.OnDoorOpened -= OnDoorOpened;
            ResourceBag.OnBagPickUpStatic -= OnResourceBagPickup;
            // The singleton instances are unsubscribed only if they still exist at teardown.
            if ( MMSingleton<RollingPinThrower>.HasInstance )
            {
                MMSingleton<RollingPinThrower>.Instance.OnRollingPinFired -= OnRollingPinFired;
            }

            if ( MMSingleton<SpinningStaffCooldownManager>.HasInstance )
            {
                MMSingleton<SpinningStaffCooldownManager>.Instance.OnStaffFired -= OnStaffFired;
            }
        }

        private void OnLevelStarted()
        {
            _stats = _statsManager.Stats;
            
            TryActivateAdrenaline( _stats.adrenaline.adrenalineBoostOnRoomEntered );
        }
        
        private void OnDoorOpened()
        {
            _stats = _statsManager.Stats;
            
            TryActivateAdrenaline( _stats.adrenaline.adrenalineBoostOnRoomCleared );
            _playerMovement.IncreaseMovementSpeedForRemainderOfRun( _stats.player.permaSpeedBoostOnRoomCleared );
            _playerHealthManager.RestoreHealth( _stats.player.healthRestoredOnRoomCleared );
            _runManager.remainingTime += _stats.level.timerOnRoomCleared;
            GrantBaseDamageBuff( _stats.buffs.baseDamageOnRoomCleared );
        }

        private void OnEnemyKilled( IKillable killable )
        {
            _stats = _statsManager.Stats;
            enemiesKilled++;

            _runManager.remainingTime += _stats.level.timerOnEnemyKilled;
            
            // Skips the bonus when the stat is zero or negative, which also avoids a modulo by
            // zero.
            if ( _stats.level.XEnemiesNeededForTimerBoost > 0 )
            {
                // With X = 5, the 5th, 10th and 15th kills each add the bonus time.
                _runManager.remainingTime += enemiesKilled % _stats.level.XEnemiesNeededForTimerBoost == 0 ? _stats.level.timerOnXEnemiesKilled : 0;
            }

            if ( _stats.weapon.rechargeOnAnyEnemyDied > 0f )
            {
                MMSingleton<RollingPinThrower>.Instance.ReduceCooldown( _stats.weapon.rechargeOnAnyEnemyDied );
            }

            // Only BasicEnemy kills advance the basic counter and grant the kill buffs; every kill
            // counts toward the timer bonuses above.
            if ( killable is BasicEnemy )
            {
                basicEnemiesKilled++;
                GrantBaseDamageBuff( _stats.buffs.baseDamageOnBasicEnemyKilled );
                GrantEveryXEnemyKillsBaseDamageBuff();
            }
        }

        private void OnResourceBagPickup()
        {
            _stats = _statsManager.Stats;
            TryActivateAdrenaline( _stats.adrenaline.adrenalineBoostOnBagPickup );
            MMSingleton<RunManager>.Instance.remainingTime += _stats.resourceBags.addTimerPerBag;

            if ( _stats.resourceBags.rollingPinCooldownReductionOnBagPickup > 0f )
            {
                MMSingleton<RollingPinThrower>.Instance.ReduceCooldown( _stats.resourceBags.rollingPinCooldownReductionOnBagPickup );
            }

            if ( _stats.resourceBags.staffCooldownReductionOnBagPickup > 0f )
            {
                MMSingleton<SpinningStaffCooldownManager>.Instance.ReduceCooldown( _stats.resourceBags.staffCooldownReductionOnBagPickup );
            }

            GrantBaseDamageBuff( _stats.buffs.baseDamageOnBagPickup );
        }

        private void OnRollingPinFired()
        {
            _stats = _statsManager.Stats;
            TryActivateAdrenaline( _stats.adrenaline.adrenalineBoostOnRollingPinActivation );
        }

        private void OnStaffFired()
        {
            _stats = _statsManager.Stats;
            TryActivateAdrenaline( _stats.adrenaline.adrenalineBoostOnStaffActivation );
        }

        /// <summary>
        /// The stat acts as a flag: any positive value triggers a boost lasting the configured
        /// duration.
        /// </summary>
        private void TryActivateAdrenaline( int enabled )
        {
            if ( enabled <= 0 || !_adrenalineBoostManager )
            {
                return;
            }

            _adrenalineBoostManager.Activate( _stats.adrenaline.adrenalineBoostDuration );
        }

        private void GrantBaseDamageBuff( int amount )
        {
            RunBuffDefinition baseDamageBuffDefinition = _statsManager.BuffDefinitions.baseDamageBuffDefinition;
            // A zero amount grants nothing, while a negative amount passes through to the buff
            // grant.
            if ( !RunBuffManager.Instance || amount == 0 || !baseDamageBuffDefinition )
            {
                return;
            }

            RunBuffManager.Instance.Grant( new RunBuffReward
            {
                definition = baseDamageBuffDefinition,
                amountInt  = amount
            } );
        }

        private void GrantEveryXEnemyKillsBaseDamageBuff()
        {
            int requiredKills = _stats.buffs.basicEnemiesNeededForBaseDamageBuff;
            // With 10 required kills, the buff comes on the 10th, 20th and later multiples of
            // basic kills; zero or less turns it off.
            if ( requiredKills <= 0 || basicEnemiesKilled % requiredKills != 0 )
            {
                return;
            }

            GrantBaseDamageBuff( _stats.buffs.baseDamageOnEveryXBasicEnemyKilled);
        }
    }
}
