/*
 * Turns a resource bag pickup into dropped loot at the bag's position. The handler is subscribed
 * to the bag's OnPickUp in OnEnable and removed in OnDisable. By default the configured drop
 * profiles go to DropLoot.Drop as a whole; with _useCurrentBiomeSpiceDrop set, each profile is
 * dropped on its own, with its resource replaced by the current biome's spice drop.
 */
using System;
using JalteRio.ChefKnight.Economy;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(ResourceBag))]
    public partial class ResourceBagDropLoot : MonoBehaviour
    {
        [SerializeField]
        private ResourceBag resourceBag;

        [SerializeField]
        private float _launchDirection = 90;

        [SerializeField]
        private DropLootAnimation _animation;

        [SerializeField] private bool _useCurrentBiomeSpiceDrop;

        [Header("Drops")]
        [SerializeField]
        private DropLoot.DropProfile[] _drops;

        /// <summary>
        /// Exposes the configured profiles as read-only memory over the serialized array.
        /// </summary>
        public ReadOnlyMemory<DropLoot.DropProfile> Drops => _drops;

        void OnEnable()
        {
            resourceBag.OnPickUp += DropLoot;
        }

        void OnDisable()
        {
            resourceBag.OnPickUp -= DropLoot;
        }

        private void DropLoot(ResourceBag bag)
        {
            Vector2 position = bag.transform.position;
            if (!_useCurrentBiomeSpiceDrop)
            {
                Economy.DropLoot.Drop(_drops, _animation, position, _launchDirection);
                return;
            }

            // The bag drops the spice of the biome the run takes place in.
            Resource spice = MMSingleton<GameManager>.Instance.CurrentBiome.spiceDrop;
            foreach (DropLoot.DropProfile profile in _drops)
            {
                DropLoot.DropProfile drop = profile;
                // If the biome defines no spice, each profile drops with its configured resource.
                if (spice) drop.resource = spice;
                Economy.DropLoot.Drop(in drop, _animation, position, _launchDirection);
            }
        }
    }
}
