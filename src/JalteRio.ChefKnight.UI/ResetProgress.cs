/*
 * Delete-save button that is visible only while a save exists or can be migrated. It asks for
 * confirmation through TextBox, and on confirmation it resets progress and hides itself.
 */
using UnityEngine;
using JalteRio.ChefKnight.IO;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight.UI
{
    public class ResetProgress : MonoBehaviour
    {
        [SerializeField]
        private LocalizedString _deleteSaveTitle;
        [SerializeField]
        private LocalizedString _deleteSaveBody;

        private void OnEnable()
            => gameObject.SetActive(
                    SaveDataHandler.Instance.SaveExistsOrCanBeMigrated());

        public void DeleteSave()
        {
            TextBox.Instance.Show(_deleteSaveTitle, _deleteSaveBody, OnResetProgress);
        }

        private void OnResetProgress()
        {
            SaveDataHandler.Instance.ResetProgress();
            gameObject.SetActive(false);
        }
    }
}
