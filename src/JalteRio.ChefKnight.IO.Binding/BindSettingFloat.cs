/*
 * Base for components that mirror one float setting. The value is read on Start and on each
 * enable. It is applied again on every change to that key and on a full reset, and subscriptions
 * are dropped on disable.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public abstract class BindSettingFloat : MonoBehaviour
	{
		[SerializeField] protected SettingsData.SettingFloat _setting;
		protected abstract void Set(float value);

		protected void Start() => Set(SettingsData.Instance[_setting]);
		protected void OnEnable()
		{
			SettingsData.Instance.FloatValueChanged += OnValueChanged;
			SettingsData.Instance.ValuesReset += Start;
			Start();
		}
		protected void OnDisable()
		{
			SettingsData.Instance.FloatValueChanged -= OnValueChanged;
			SettingsData.Instance.ValuesReset -= Start;
		}
		/// <summary>
		/// One event carries every float key, so only changes to the bound key reach Set.
		/// </summary>
		protected virtual void OnValueChanged(SettingsData.SettingFloat setting, float value)
		{
			if (setting == _setting) Set(value);
		}
    }
}
