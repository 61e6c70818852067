/*
 * Two-way binding between a UI Slider and one float entry of SettingsData. The slider works on the
 * stored value multiplied by `divideBy`, which lets an int-stepped slider edit a fractional
 * setting. User changes go back through `BoundValue`, and that setter divides again. It listens to
 * SettingsData's change and reset events while enabled, following the same enable/disable pairing
 * as the other bindings.
 */
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI.Settings
{
	[RequireComponent(typeof(Slider))]
	public class BindFloat : MonoBehaviour
	{
		[SerializeField] private Slider _slider;
		[SerializeField] private GameObject _disableWhenOff;
		[SerializeField] private SettingsData.SettingFloat _setting;
		
		[SerializeField]
		[Tooltip("For sliders which use ints and have variable precision.")]
		private int divideBy = 1;

		public float BoundValue
		{
			get => SettingsData.Instance[_setting];
			// The divisor is applied only when writing, because ValueChanged passes the raw slider
			// value. A float divided by this int is float division.
			private set => SettingsData.Instance[_setting] = value/divideBy;
		}

		private void OnEnable()
		{
			_slider.value = BoundValue * divideBy;
			_slider.onValueChanged.AddListener(ValueChanged);
			if (_disableWhenOff)
			{
				// The optional object stays active only while the scaled value is positive, so a
				// slider at zero hides it.
				_disableWhenOff.SetActive(BoundValue * divideBy > 0);
			}
			SettingsData.Instance.FloatValueChanged += OnFloatChanged;
			SettingsData.Instance.ValuesReset += OnValuesReset;
		}

		private void OnDisable()
		{
			_slider.onValueChanged.RemoveListener(ValueChanged);
			SettingsData.Instance.FloatValueChanged -= OnFloatChanged;
			SettingsData.Instance.ValuesReset -= OnValuesReset;
		}

		private void OnFloatChanged(SettingsData.SettingFloat setting, float value)
		{
			// The incoming value is scaled into slider units before the setting check. Only the
			// matching setting updates the slider and the optional object.
			value *= divideBy;
			if (setting != _setting) return;
			_slider.value = value;
			if (_disableWhenOff)
			{
				_disableWhenOff.SetActive(value > 0);
			}
		}

		private void OnValuesReset()
		{
			_slider.value = BoundValue * divideBy;
		}

		private void ValueChanged(float value)
		{
			BoundValue = value;
		}
	}
}
