/*
 * Binds a Toggle to an int setting that is treated as a flag. On reading, any positive value
 * counts as on, and zero or a negative value counts as off. On writing, the toggle stores exactly
 * 1 or 0. Otherwise it follows the same pattern as the other bindings: sync on enable, write back
 * on user change, and listen to SettingsData's int change and reset events until disabled.
 */
using JalteRio.ChefKnight.IO;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI.Settings
{
	/// <summary>
	/// Handles a setting bound to an int that can be either 0 or 1. Toggles.
	/// </summary>
	[RequireComponent(typeof(Toggle))]
	public class BindInt01 : MonoBehaviour
	{
		[SerializeField] private Toggle _toggle;
		[SerializeField] private GameObject _disableWhenOff;
		[SerializeField] private SettingsData.SettingInt _setting;

		public int BoundValue
		{
			get => SettingsData.Instance[_setting];
			private set => SettingsData.Instance[_setting] = value;
		}

		private void OnEnable()
		{
			// A stored 2 also shows as on, because the test is "greater than zero" rather than
			// "equals one".
			_toggle.isOn = BoundValue > 0;
			_toggle.onValueChanged.AddListener(ValueChanged);
			if (_disableWhenOff)
			{
				_disableWhenOff.SetActive(BoundValue > 0);
			}
			SettingsData.Instance.IntValueChanged += OnIntChanged;
			SettingsData.Instance.ValuesReset += OnValuesReset;
		}

		private void OnDisable()
		{
			_toggle.onValueChanged.RemoveListener(ValueChanged);
			SettingsData.Instance.IntValueChanged -= OnIntChanged;
			SettingsData.Instance.ValuesReset -= OnValuesReset;
		}

		private void OnIntChanged(SettingsData.SettingInt setting, int value)
		{
			if (setting != _setting) return;
			// The same positive test decides both the toggle state and whether the optional object
			// is active.
			_toggle.isOn = value > 0;
			if (_disableWhenOff)
			{
				_disableWhenOff.SetActive(value > 0);
			}
		}

		private void OnValuesReset()
		{
			_toggle.isOn = BoundValue > 0;
		}

		private void ValueChanged(bool value)
		{
			// Maps true to 1 and false to 0, so only those two values are ever written from this
			// toggle.
			BoundValue = math.select(0, 1, value);
		}
	}
}
