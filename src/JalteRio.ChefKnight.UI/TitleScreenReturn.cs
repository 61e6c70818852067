using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Leaves a run and returns to the Main Menu.
    ///
    /// <para>
    /// Build Settings must keep the Main Menu at index 0, or <see cref="OnTitleScreen"/> and the
    /// scene load here both stop meaning anything.
    /// </para>
    /// </summary>
    public static class TitleScreenReturn
    {
        private const int MenuSceneIndex = 0;

        private static bool _returning;

        public static bool OnTitleScreen => SceneManager.GetActiveScene().buildIndex == MenuSceneIndex;

        /// <param name="save">
        /// Whether to write the save data before leaving.
        /// </param>
        public static void Return(bool save = true)
        {
            // A second press while the load is still in flight would start it twice.
            if (_returning)
            {
                return;
            }

            // Closes any open prompt without running its actions.
            SystemPrompt.Hide();

            // Time scale survives a scene load, so a paused or slowed run would otherwise carry
            // into the menu.
            Time.timeScale = 1;
            RunTime.TimeScale = 1;

            if (save)
            {
                // Saving is skipped when no handler exists, and it still runs when already on the
                // title screen.
                SaveDataHandler handler = SaveDataHandler.Instance;

                if (handler)
                {
                    handler.Save();
                }
            }

            if (OnTitleScreen)
            {
                return;
            }

            // Set only after the save and resets, and cleared when the load completes or
            // LoadSceneAsync returns null, so a failed load doesn't block later returns.
            _returning = true;

            AsyncOperation operation = SceneManager.LoadSceneAsync(MenuSceneIndex);

            if (operation != null)
            {
                operation.completed += _ => _returning = false;
            }
            else
            {
                _returning = false;
            }
        }
    }
}
