/*
 * Two-way binding between a UI Toggle and one boolean entry of SettingsData. On enable, the toggle
 * and the optional `_disableWhenOff` object take the stored value. The toggle then writes user
 * changes back through `BoundValue`. While enabled, the component listens to SettingsData's change
 * and reset events, so edits made elsewhere show up here. All subscriptions are removed again in
 * OnDisable.
 */
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI.Settings
{
	[RequireComponent(typeof(Toggle))]
	public class BindBool : MonoBehaviour
	{
		[SerializeField] private Toggle _toggle;
		[SerializeField] private GameObject _disableWhenOff;
		/// <summary>
		/// Selects which boolean of SettingsData this toggle reads and writes.
		/// </summary>
		[SerializeField] private SettingsData.SettingBool _setting;

		/// <summary>
		/// Reads and writes go directly to the SettingsData singleton, so no copy of the value is
		/// kept here.
		/// </summary>
		public bool BoundValue
		{
			get => SettingsData.Instance[_setting];
			private set => SettingsData.Instance[_setting] = value;
		}

		private void OnEnable()
		{
			// The toggle is set before the listener is added, so this first sync does not call
			// ValueChanged and write the value back.
			_toggle.isOn = BoundValue;
			_toggle.onValueChanged.AddListener(ValueChanged);
			if (_disableWhenOff)
			{
				_disableWhenOff.SetActive(BoundValue);
			}
			SettingsData.Instance.BoolValueChanged += OnBoolChanged;
			SettingsData.Instance.ValuesReset += OnValuesReset;
		}

		private void OnDisable()
		{
			_toggle.onValueChanged.RemoveListener(ValueChanged);
			SettingsData.Instance.BoolValueChanged -= OnBoolChanged;
			SettingsData.Instance.ValuesReset -= OnValuesReset;
		}

		private void OnBoolChanged(SettingsData.SettingBool setting, bool value)
		{
			// Every component of this type receives every boolean change, so changes to other
			// settings are ignored.
			if (setting != _setting) return;
			_toggle.isOn = value;
			if (_disableWhenOff)
			{
				_disableWhenOff.SetActive(value);
			}
		}

		private void OnValuesReset()
		{
			// Reset only resyncs the toggle from the stored value.
			_toggle.isOn = BoundValue;
		}

		private void ValueChanged(bool active)
		{
			BoundValue = active;
		}
	}
}
