/*
 * Writes the settings file each time this component is disabled, including when it is destroyed.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO
{
    public class SaveSettingsOnDisable : MonoBehaviour
    {
        private void OnDisable()
        {
            SettingsDataHandler.Instance.Save();
        }
    }
}
