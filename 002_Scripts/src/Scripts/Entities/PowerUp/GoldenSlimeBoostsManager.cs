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
        private PlayerStatsManager saveInstance;

        private void Awake()
        {
            saveInstance = PlayerStatsManager.Instance;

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
    }
}
