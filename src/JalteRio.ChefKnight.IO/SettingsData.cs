/*
 * Holds the player's settings as private serialized fields and exposes them through three indexers
 * keyed by small enums, one each for bool, int and float values. Writing through an indexer
 * changes the field only when the value differs, then raises that type's change event. Binding
 * components listen to these events and to ValuesReset. The GetInternal overloads map each enum
 * member to a reference to its backing field, so getters and setters share one lookup. The live
 * instance is the data object held by SettingsDataHandler.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;


namespace JalteRio.ChefKnight.IO
{
	[Serializable]
	public class SettingsData
	{
		public SettingsData()
		{
			BoolValueChanged = default;
			IntValueChanged = default;
			FloatValueChanged = default;
			ValuesReset = default;

			// The frame-rate cap defaults to the display's refresh rate rounded to a whole number,
			// so 59.94 Hz gives 60. VSync starts at 0 so that this cap is the one Unity applies.
			targetFrameRate = (int)Math.Round(Screen.currentResolution.refreshRateRatio.value);
            vSyncCount = 0;
		}

		/// <summary>
		/// Always resolves through the handler's current data field, so it follows any replacement
		/// of that field, such as ResetToDefault applied to it.
		/// </summary>
		public static SettingsData Instance => SettingsDataHandler.Instance.data;
		public enum SettingFloat : byte
		{
			ScreenShake,
			MasterVolume,
			MusicVolume,
			SFXVolume,
		}
		public enum SettingInt : byte
        {
            TargetRefreshRate,
            VSyncCount,
        }
		public enum SettingBool : byte
		{
            DamageNumbers,
            ConfineCursor,
            MoveToCursor,
            AimAtMovementDirection,
		}
		/// <summary>
		/// Each event covers every key of its type and passes the key with its new value, so
		/// handlers must filter by key.
		/// </summary>
		public event UnityAction<SettingBool, bool> BoolValueChanged;
		public event UnityAction<SettingInt, int> IntValueChanged;
		public event UnityAction<SettingFloat, float> FloatValueChanged;
		public event UnityAction ValuesReset;

		/// <summary>
		/// These initializers are the defaults for new instances. They also cover keys that are
		/// absent when a partial file is loaded over a fresh instance.
		/// </summary>
		[SerializeField] private float screenShake = 0.5f;
		[SerializeField] private float masterVolume = 0.5f;
		[SerializeField] private float musicVolume = 1f;
		[SerializeField] private float sfxVolume = 1f;

		[SerializeField] private bool damageNumbers = true;

		[SerializeField] private int vSyncCount;
		[SerializeField] private int targetFrameRate;

		[SerializeField] private bool confineCursor;
		[SerializeField] private bool moveToCursor;
		[SerializeField] private bool aimAtMovementDirection;

		[SerializeField] private LocaleIdentifier locale;
		public LocaleIdentifier Locale { get => locale; set => locale = value; }

		/// <summary>
		/// Replaces the whole object rather than resetting its fields. Every event subscriber is
		/// carried over, so bound components stay attached and can later unsubscribe from the new
		/// instance.
		/// </summary>
		public static void ResetToDefault(ref SettingsData data)
		{
			UnityAction<SettingBool, bool> boolValueChanged = data.BoolValueChanged;
			UnityAction<SettingInt, int> intValueChanged = data.IntValueChanged;
			UnityAction<SettingFloat, float> floatValueChanged = data.FloatValueChanged;
			UnityAction valuesReset = data.ValuesReset;

			data = new()
            {
                BoolValueChanged = boolValueChanged,
                IntValueChanged = intValueChanged,
                FloatValueChanged = floatValueChanged,
                ValuesReset = valuesReset,
            };
			// Only ValuesReset fires, not the per-key events, so listeners must read back every
			// value they depend on.
			data.ValuesReset?.Invoke();
		}

		public bool this[SettingBool setting]
		{
			get => GetInternal(this, setting);
			set
			{
				// The ref lets a single lookup serve both the comparison and the write.
				ref bool v = ref GetInternal(this, setting);
				// An equal value is ignored, so writing the same value again raises no event.
				if (v == value) return;
				// The field is written before the event, so handlers that read back through the
				// indexer already see the new value.
				v = value; //order is important
				BoolValueChanged?.Invoke(setting, v);
			}
		}
		public int this[SettingInt setting]
        {
            get => GetInternal(this, setting);
			set
            {
                ref int v = ref GetInternal(this, setting);
                if (v == value) return;
                v = value;
                IntValueChanged?.Invoke(setting, v);
            }
		}
		public float this[SettingFloat setting]
		{
			get => GetInternal(this, setting);
			set
			{
				ref float v = ref GetInternal(this, setting);
				if (v == value) return;
				v = value;
				FloatValueChanged?.Invoke(setting, v);
			}
		}

        /// <summary>
        /// Maps each enum member to a reference to its field; a new setting needs an enum member, a
        /// field and a case here and in the matching overload.
        /// </summary>
        private static ref bool GetInternal(SettingsData data, SettingBool setting)
		{
			switch (setting)
			{
				case SettingBool.DamageNumbers: return ref data.damageNumbers;
				case SettingBool.ConfineCursor: return ref data.confineCursor;
				case SettingBool.MoveToCursor: return ref data.moveToCursor;
				case SettingBool.AimAtMovementDirection: return ref data.aimAtMovementDirection;
				// An unmapped enum value yields a null reference, and any read or write through it
				// throws NullReferenceException.
				default: return ref System.Runtime.CompilerServices.Unsafe.NullRef<bool>(); //Can't return null here, result cannot be null (little bizarre)
			}
		}
        private static ref int GetInternal(SettingsData data, SettingInt setting)
		{
			switch (setting)
			{
				case SettingInt.TargetRefreshRate: return ref data.targetFrameRate;
				case SettingInt.VSyncCount: return ref data.vSyncCount;
				default: return ref System.Runtime.CompilerServices.Unsafe.NullRef<int>(); //Can't return null here, result cannot be null (little bizarre)
			}
		}
		private static ref float GetInternal(SettingsData data, SettingFloat setting)
		{
			switch (setting)
			{
				case SettingFloat.ScreenShake: return ref data.screenShake;
				case SettingFloat.MasterVolume: return ref data.masterVolume;
				case SettingFloat.MusicVolume: return ref data.musicVolume;
				case SettingFloat.SFXVolume: return ref data.sfxVolume;
				default: return ref System.Runtime.CompilerServices.Unsafe.NullRef<float>(); //Can't return null here, result cannot be null (little bizarre)
			}
		}
	}
}
