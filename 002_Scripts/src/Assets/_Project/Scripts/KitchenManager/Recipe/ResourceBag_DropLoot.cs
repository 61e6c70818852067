using System;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Utilities;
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

        public ReadOnlyMemory<DropLoot.DropProfile> Drops => _drops;

        void OnEnable()
        {
            resourceBag.OnPickUp += DropLoot;
        }

        void OnDisable()
        {
            resourceBag.OnPickUp -= DropLoot;
        }
    }
}
