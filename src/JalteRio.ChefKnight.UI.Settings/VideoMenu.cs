/*
 * Video settings menu: a fullscreen-mode dropdown and a resolution dropdown. On enable, both are
 * filled from the current Screen state. Changing the mode applies it and rebuilds the resolution
 * list for that mode. Choosing a resolution applies the entry at that index of `_resolutions`, so
 * the list and the dropdown options must stay in the same order. SettingsData is saved through its
 * handler when the menu is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using JalteRio.ChefKnight.IO;
using JalteRio.Utils.Extensions;
using TMPro;
using UnityEngine;

namespace JalteRio.ChefKnight.UI.Settings
{
	public class VideoMenu : MonoBehaviour
	{
		[SerializeField] private TMP_Dropdown _fullscreenMode;
		[SerializeField] private TMP_Dropdown _resolution;

		/// <summary>
		/// Rebuilt on every mode change. The dropdown indices map straight into this list.
		/// </summary>
		private List<Resolution> _resolutions;

		private void OnEnable()
		{
			LoadAll();
		}

		private void OnDisable()
		{
			SettingsDataHandler.Instance.Save();
		}

		private void LoadAll()
		{
			// Load settings
			_fullscreenMode.value = (int)Screen.fullScreenMode;
			
			// Load Resolutions
			RefreshResolutionsList(Screen.fullScreenMode, Screen.currentResolution.refreshRateRatio);
		}

		public void SetFullscreenMode(int mode)
		{
			// Int overload for the dropdown, cast straight to the enum.
			SetFullscreenMode((FullScreenMode)mode);
		}
		
		public void SetFullscreenMode(FullScreenMode mode)
		{
			// Choosing the current mode does nothing, so the resolution list is not rebuilt.
			if (mode == Screen.fullScreenMode) return;
			Screen.fullScreenMode = mode;
			RefreshResolutionsList(mode, Screen.currentResolution.refreshRateRatio);
			Screen.fullScreenMode = mode;
		}

		public void SetResolution(int resolutionIndex)
		{
			var resolution = _resolutions[resolutionIndex];
			// Keeps the current fullscreen mode and uses the stored refresh rate of the chosen
			// resolution.
			Screen.SetResolution(resolution.width, resolution.height, Screen.fullScreenMode, resolution.refreshRateRatio);
		}


		private void RefreshResolutionsList(FullScreenMode fullScreenMode, RefreshRate refreshRate)
		{
			_resolutions = fullScreenMode.GetResolutions(refreshRate).ToList();
			_resolution.options = _resolutions.Select((resolution, i) => new TMP_Dropdown.OptionData(resolution.ToStringRounded())).ToList();
			// Set without notifying, so marking the current resolution does not raise the
			// dropdown's change event.
			_resolution.SetValueWithoutNotify(_resolutions.FindResolutionIndexOrDefault().Value);
		}
	}
}
