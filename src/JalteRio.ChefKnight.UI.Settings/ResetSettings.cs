/*
 * Resets the settings data held by the handler singleton in place, through a ref argument.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.UI.Settings
{
	public class ResetSettings : MonoBehaviour
	{
		public void ResetSettingsToDefault()
		{
			IO.SettingsData.ResetToDefault(ref IO.SettingsDataHandler.Instance.data);
		}
	}
}
