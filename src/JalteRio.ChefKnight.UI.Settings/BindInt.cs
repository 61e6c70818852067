/*
 * Two-way binding between a UI Slider and one int entry of SettingsData. The slider shows the
 * stored int. Slider moves are rounded to the nearest int and stored through `BoundValue`. While
 * enabled, the component follows SettingsData's int change and reset events, and the optional
 * `_disableWhenOff` object is shown only for positive values.
 */
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI.Settings
{
	[RequireComponent(typeof(Slider))]
	public class BindInt : MonoBehaviour
	{
		[SerializeField] private Slider _slider;
		[SerializeField] private GameObject _disableWhenOff;
		[SerializeField] private SettingsData.SettingInt _setting;

		public int BoundValue
		{
			get => SettingsData.Instance[_setting];
			private set => SettingsData.Instance[_setting] = value;
		}

		private void OnEnable()
		{
			// Assigned before the listener is attached, so the initial sync is not written back.
			_slider.value = BoundValue;
			_slider.onValueChanged.AddListener(ValueChanged);
			if (_disableWhenOff)
			{
				_disableWhenOff.SetActive(BoundValue > 0);
			}
			SettingsData.Instance.IntValueChanged += OnIntChanged;
			SettingsData.Instance.ValuesReset += OnValuesReset;
		}

		private void OnDisable()
		{
			_slider.onValueChanged.RemoveListener(ValueChanged);
			SettingsData.Instance.IntValueChanged -= OnIntChanged;
			SettingsData.Instance.ValuesReset -= OnValuesReset;
		}

		private void OnIntChanged(SettingsData.SettingInt setting, int value)
		{
			// Int changes for other settings arrive here as well and are skipped.
			if (setting != _setting) return;
			_slider.value = value;
			if (_disableWhenOff)
			{
				_disableWhenOff.SetActive(value > 0);
			}
		}

		private void OnValuesReset()
		{
			_slider.value = BoundValue;
		}

		private void ValueChanged(float value)
		{
			// Slider values are floats, so they are rounded. For example, 2.6 stores 3.
			// Mathf.RoundToInt sends exact halves to the even neighbour, so 2.5 stores 2.
			BoundValue = Mathf.RoundToInt(value);
		}
	}
}
