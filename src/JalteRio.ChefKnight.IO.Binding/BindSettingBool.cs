/*
 * Base for components that mirror one bool setting. The current value is applied on Start and on
 * every enable. It is applied again whenever that setting changes or all settings are reset, until
 * the component is disabled.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public abstract class BindSettingBool : MonoBehaviour
	{
		[SerializeField] protected SettingsData.SettingBool _setting;
		protected abstract void Set(bool active);

		protected void Start() => Set(SettingsData.Instance[_setting]);
		protected virtual void OnEnable()
		{
			SettingsData.Instance.BoolValueChanged += OnValueChanged;
			SettingsData.Instance.ValuesReset += Start;
			// Applying on enable picks up any change that happened while the component was
			// disabled and unsubscribed.
			Start();
		}
		protected void OnDisable()
		{
			SettingsData.Instance.BoolValueChanged -= OnValueChanged;
			SettingsData.Instance.ValuesReset -= Start;
		}
		protected virtual void OnValueChanged(SettingsData.SettingBool setting, bool value)
		{
			if (setting == _setting) Set(value);
		}
    }
}
