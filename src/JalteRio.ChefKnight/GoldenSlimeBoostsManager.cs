/*
 * Keeps run-wide boosts earned from resource bag pickups. The component registers as the singleton
 * in Awake and listens to the static bag pickup event while enabled. On each pickup it counts the
 * bag, reads the bag rules from PlayerStatsManager, raises the damage boost and sometimes the
 * ingredient drop boost, and sends the gains as floating numbers to BuffNumbersSpawner at the
 * player's position. The boost totals only grow; nothing in this class lowers them.
 */
using System.Collections.Generic;
using JalteRio.ChefKnight.UI;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public partial class GoldenSlimeBoostsManager : MonoBehaviour
    {
        public static GoldenSlimeBoostsManager Instance { get; private set; }
        public int damageBoost { get; private set; }
        public int maxTargets { get; private set; }
        public ulong ingredientDropBoostAmount { get; private set; }
        [SerializeField] private Sprite damageBoostIcon;
        [SerializeField] private Sprite ingredientDropBoostIcon;
        private int resourceBagsCollected;
        private PlayerStatsManager statsManager;

        private void Awake()
        {
            // Captured once; if no stats manager exists at Awake, every pickup is ignored and not
            // even counted.
            statsManager = PlayerStatsManager.Instance;

            // Local function to register singleton
            bool TryRegisterSingleton()
            {
                var result = Instance == null;

                if (result)
                    Instance = this;
                else
                    Destroy(this);

                return result;
            }
            
            TryRegisterSingleton();
        }

        private void OnEnable()
        {
            ResourceBag.OnBagPickUpStatic += GoldenSlimeSucked;
        }

        private void OnDisable()
        {
            ResourceBag.OnBagPickUpStatic -= GoldenSlimeSucked;
        }

        // Each bag grants its damage boost (plus an extra every 6 bags) and, every X bags, a bigger ingredient drop.
        private void GoldenSlimeSucked()
        {
            if (!statsManager)
                return;

            // Counted before the boosts are worked out, so the first bag is count 1 and the modulo
            // checks below fire on the 6th, 12th, … bag.
            resourceBagsCollected++;
            Progression.Stats.ResourceBags bagStats = statsManager.Stats.resourceBags;
            // With damageBoostPerBag 2 and damageBoostPer6Bags 3, bags 1–5 each add 2 and bag 6
            // adds 5.
            int newDamageBoost = bagStats.damageBoostPerBag + (resourceBagsCollected % 6 == 0 ? bagStats.damageBoostPer6Bags : 0);
            // Numbers appear above the player when one exists, otherwise at this manager's
            // position.
            Vector3 position = PlayerManager.HasInstance ? PlayerManager.Current.transform.position : transform.position;
            var numbers = new List<ResourceNumberData>(2);

            if (newDamageBoost != 0)
            {
                damageBoost += newDamageBoost;
                numbers.Add(new ResourceNumberData(position, newDamageBoost, damageBoostIcon, Color.white));
            }

            // The > 0 test prevents a modulo by zero; with X = 4, bags 4, 8 and 12 each add one
            // step.
            if (bagStats.increaseIngredientDropRatePerXBags > 0 && resourceBagsCollected % bagStats.increaseIngredientDropRatePerXBags == 0)
            {
                ingredientDropBoostAmount++;
                numbers.Add(new ResourceNumberData(position, 1, ingredientDropBoostIcon, Color.white));
            }

            // Floating numbers are shown only for gains that happened and only when a spawner
            // exists; the display call is not awaited.
            if (numbers.Count > 0 && BuffNumbersSpawner.Instance)
                BuffNumbersSpawner.Instance.ShowNumbers(numbers).Forget();
        }
    }
}
