/*
 * A single spawner that places resource numbers at a world position, sets their count, icon and
 * colour, and starts their animation.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight
{
    public class ResourceNumbersSpawner : FloatingNumbersSpawner<ResourceNumber>
    {
        public static ResourceNumbersSpawner Instance { get; private set; }

        protected override void Awake()
        {
            // A duplicate has already been destroyed, so base initialisation is skipped for it.
            if (!TryRegisterSingleton()) return;
            base.Awake();
        }
        
        public ResourceNumber ShowNumber(Vector2 spawnPositionWorld, ulong resourceCount, Sprite resourceIcon, Color resourceColor)
        {
            // Obtains the number first, then sets its properties, then animates it, so the
            // animation starts with the final text and icon.
            ResourceNumber spawnedNumber = GetNumber(spawnPositionWorld);
            spawnedNumber.SetProperties(resourceCount, resourceIcon, resourceColor);
            spawnedNumber.Animate();
            return spawnedNumber;
        }

        /// <summary>
        /// The first instance registers itself and returns true. Any later instance destroys its
        /// own GameObject and returns false.
        /// </summary>
        private bool TryRegisterSingleton()
        {
            var isFirstInstance = Instance == null;
            if (isFirstInstance)
            {
                Instance = this;
                return isFirstInstance;
            }

            Destroy(gameObject);
            return isFirstInstance;
        }
    }
}
