/*
 * Controls the death screen and the new-biome-unlocked text. Start hides both. ShowDeathScreen
 * shows the death screen, and shows the text only when the run's final boss was killed and the
 * next biome is still locked. MoveToUpgradeScreen asks the GameManager to return to the kitchen
 * and hides both again.
 */
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using JalteRio.ChefKnight.IO;

namespace JalteRio.ChefKnight
{
    public class GameplayUIManager : MMSingleton<GameplayUIManager>
    {
        [SerializeField] private RectTransform DeathScreen;
        [field: SerializeField] public TMP_Text NewBiomeUnlockedText { get; private set; }

        private void Start()
        {
            DeathScreen.gameObject.SetActive(false);
            NewBiomeUnlockedText.gameObject.SetActive(false);
        }

        public void ShowDeathScreen()
        {
            DeathScreen.gameObject.SetActive(true);
            NewBiomeUnlockedText.gameObject.SetActive(ShouldShowNewBiomeUnlockedText());
        }

        public void MoveToUpgradeScreen()
        {
            GameManager.Instance.ReturnToKitchen();
            DeathScreen.gameObject.SetActive(false);
            NewBiomeUnlockedText.gameObject.SetActive(false);
        }

        private static bool ShouldShowNewBiomeUnlockedText()
        {
            // Without a final boss kill nothing new can have been unlocked.
            if (!RunManager.Instance.wasFinalBossKilled)
            {
                return false;
            }

            // With three biomes, clearing index 1 shows the text only if biome 2 is still locked;
            // clearing index 2, the last, never does.
            int clearedBiomeIndex = RunManager.Instance.SelectedBiomeIndexAtRunStart;
            return clearedBiomeIndex < GameManager.Instance.BiomesConfig.Count - 1
                   && !SaveDataHandler.Instance.data.GetBiomeUnlocked(clearedBiomeIndex + 1);
        }
    }
}
