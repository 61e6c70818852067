/*
 * When the assigned killable dies, applies the player's on-chest-kill bonuses: a base damage run
 * buff and an adrenaline boost, each checked and granted independently. Both read the current
 * stats from PlayerStatsManager, and nothing happens without it.
 */
using JalteRio.ChefKnight.Progression;
using UnityEngine;
using UnityEngine.Events;
using Stats = JalteRio.ChefKnight.Progression.Stats;

namespace JalteRio.ChefKnight
{
    public partial class RunBuffSourceOnDeath : MonoBehaviour
    {
        [SerializeField]
        private MonoBehaviour _killable;
        /// <summary>
        /// Null for an unset field or a component without IKillable, in which case no death handler
        /// is attached.
        /// </summary>
        private IKillable Killable => _killable as IKillable;

        private void OnEnable()
        {
            if (Killable != null)
                Killable.OnDeath += OnDeath;
        }

        private void OnDisable()
        {
            if (Killable != null)
                Killable.OnDeath -= OnDeath;
        }

        private void OnDeath(IKillable killable)
        {
            PlayerStatsManager statsManager = PlayerStatsManager.Instance;
            if (!statsManager)
                return;

            TryGrantDamageBuff(in statsManager.Stats);
            TryActivateAdrenaline(in statsManager.Stats);
        }

        private static void TryGrantDamageBuff(in Stats stats)
        {
            if (!RunBuffManager.Instance)
                return;
            Stats.Buffs buffs = stats.buffs;
            RunBuffDefinition damageBuff = PlayerStatsManager.Instance.BuffDefinitions.baseDamageBuffDefinition;

            // The buff amount is the stat itself, so baseDamageOnChestKilled 2 grants the damage
            // buff with amountInt 2.
            if (buffs.baseDamageOnChestKilled == 0 || !damageBuff)
                return;

            RunBuffManager.Instance.Grant(new RunBuffReward { definition = damageBuff, amountInt = buffs.baseDamageOnChestKilled });
        }

        private static void TryActivateAdrenaline(in Stats stats)
        {
            // Only a positive boost stat enables this; the activation itself uses
            // adrenalineBoostDuration, not the boost amount.
            if (stats.adrenaline.adrenalineBoostOnChestKilled <= 0)
                return;

            PlayerManager player = MoreMountains.Tools.MMSingleton<PlayerManager>.TryGetInstance();
            if (!player || !player.AdrenalineBoostManager)
                return;

            player.AdrenalineBoostManager.Activate(stats.adrenaline.adrenalineBoostDuration);
        }
    }
}
