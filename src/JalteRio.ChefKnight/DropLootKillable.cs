/*
 * Listens for the referenced killable's death and spawns loot from the configured drop profiles at
 * this object's position. When the override option is on and an override resource is set, it works
 * on a clone of the drop array in which every entry for that resource has its min and max pinned
 * to a single roll, raised by the player's chest currency bonus. If compression is also enabled
 * and the resource is secondary currency, each matching entry is resolved to one total and spawned
 * as a smaller number of visual pickups, while other entries drop individually. The death
 * subscription is added in OnEnable and removed in OnDisable.
 */
using System;
using System.Buffers;
using JalteRio.ChefKnight.Economy;
using static JalteRio.ChefKnight.Economy.DropLoot;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public partial class DropLootKillable : MonoBehaviour
    {
        [SerializeField] MonoBehaviour _killable;
        [SerializeField] private DropLootAnimation _animation;
        [SerializeField] private DropProfile[] _drops;
        [SerializeField] private float _launchDirection = 90f;

        [SerializeField]
        private bool _overrideResourceAmountFromChestStats;

        [SerializeField] private Resource _overrideResource;

        [Header("Visual Drop Compression")]
        [SerializeField]
        private bool _compressOverrideResourceVisualDrops;

        [Min(1)]
        [SerializeField]
        private int _maxCompressedVisualDrops = 10;

        [Range(0f, 360f)]
        [SerializeField]
        private float _compressedDropLaunchArc = 360f;

        [Min(0f)]
        [SerializeField]
        private float _compressedDropVisualScaleMultiplier = 1f;

        private void OnEnable()
        {
            (_killable as IKillable).OnDeath += DropLoot;
        }

        private void OnDisable()
        {
            (_killable as IKillable).OnDeath -= DropLoot;
        }

        private void DropLoot(IKillable _)
        {
            if (!_overrideResourceAmountFromChestStats || _overrideResource == null)
            {
                Economy.DropLoot.Drop(_drops, _animation, transform.position, _launchDirection);
                return;
            }

            // Edits go to a clone of the array rather than to _drops itself.
            DropProfile[] overriddenDrops = (DropProfile[])_drops.Clone();
            // One roll is applied to every matching entry, so with min equal to max each later
            // roll of those entries yields exactly this amount.
            int overrideAmount = GetCurrencyChestAmount();

            for (int i = 0; i < overriddenDrops.Length; i++)
            {
                if (overriddenDrops[i].resource != _overrideResource)
                    continue;

                overriddenDrops[i].amount.min = overrideAmount;
                overriddenDrops[i].amount.max = overrideAmount;
            }

            if (!_compressOverrideResourceVisualDrops ||
                _overrideResource.Type != ResourceType.SecondaryCurrency)
            {
                Economy.DropLoot.Drop(overriddenDrops, _animation, transform.position, _launchDirection);
                return;
            }

            PickupsManager pickupsManager = PickupsManager.Instance;
            // Falls back to CancellationToken.None when no PickupsManager instance exists.
            var cancellationToken = pickupsManager
                ? pickupsManager.destroyCancellationToken
                : System.Threading.CancellationToken.None;

            for (int i = 0; i < overriddenDrops.Length; i++)
            {
                ref DropProfile drop = ref overriddenDrops[i];

                if (drop.resource != _overrideResource)
                {
                    Economy.DropLoot.Drop(in drop, _animation, transform.position, _launchDirection, false);
                    continue;
                }

                // Entries whose count cannot be resolved produce no pickups.
                if (!Economy.DropLoot.TryResolveDropCount(cancellationToken, in drop, out ulong totalAmount))
                    continue;

                // The resolved total is spawned once; only the number of visual pickups is
                // reduced.
                int visualPickupCount = GetCompressedVisualPickupCount(totalAmount);
                Economy.DropLoot.TrySpawnResolvedResource(
                    drop.resource,
                    totalAmount,
                    _animation,
                    transform.position,
                    visualPickupCount,
                    _launchDirection,
                    _compressedDropLaunchArc,
                    isFake: false,
                    visualScaleMultiplier: _compressedDropVisualScaleMultiplier);
            }
        }

        // The chest's own roll for the override resource, raised by the chest currency bonus stat.
        private int GetCurrencyChestAmount()
        {
            // Only the first entry for the override resource is rolled, and the amount stays 0
            // when no entry matches.
            int amount = 0;
            foreach (DropProfile drop in _drops)
            {
                if (drop.resource != _overrideResource)
                    continue;

                amount = drop.amount.Random();
                break;
            }

            float bonusPercent = PlayerStatsManager.Instance ? PlayerStatsManager.Instance.Stats.chests.currencyPerChestBonusPercent : 0f;
            // Example: a roll of 8 with a 25 percent bonus gives CeilToInt(8 * 1.25) = 10; without
            // a PlayerStatsManager the roll is returned unchanged.
            return Mathf.CeilToInt(amount * (1f + bonusPercent / 100f));
        }

        /// <summary>
        /// Maps a total to a pickup count in tiers: 4 gives 4, 7 gives ceil(3.5) = 4, 30 gives 6,
        /// and 200 gives min(_maxCompressedVisualDrops, 20), which is 10 by default. The cap
        /// applies only to totals above 50, so a total of 50 yields 10 pickups whatever the cap is.
        /// </summary>
        private int GetCompressedVisualPickupCount(ulong totalAmount)
        {
            if (totalAmount <= 5UL)
                return (int)totalAmount;

            double amount = totalAmount;

            if (totalAmount <= 10UL)
                return (int)Math.Ceiling(amount / 2.0);

            if (totalAmount <= 50UL)
                return (int)Math.Ceiling(amount / 5.0);

            return Mathf.Min(_maxCompressedVisualDrops, (int)Math.Ceiling(amount / 10.0));
        }
    }
}
