/*
 * Base for components that mirror one int setting. The value is pushed on Start and on enable,
 * then again whenever the key changes or the settings are reset.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public abstract class BindSettingInt : MonoBehaviour
	{
		[SerializeField] protected SettingsData.SettingInt _setting;
		protected abstract void Set(int value);

		/// <summary>
		/// Start also handles ValuesReset. A reset raises no per-key events, so this reads the
		/// fresh default back through the indexer.
		/// </summary>
		protected void Start() => Set(SettingsData.Instance[_setting]);
		protected void OnEnable()
		{
			SettingsData.Instance.IntValueChanged += OnValueChanged;
			SettingsData.Instance.ValuesReset += Start;
			Start();
		}
		protected void OnDisable()
		{
			SettingsData.Instance.IntValueChanged -= OnValueChanged;
			SettingsData.Instance.ValuesReset -= Start;
		}
		protected virtual void OnValueChanged(SettingsData.SettingInt setting, int value)
		{
			if (setting == _setting) Set(value);
		}
    }
}
