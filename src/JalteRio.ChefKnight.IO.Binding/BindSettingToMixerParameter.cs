/*
 * Maps a float volume setting onto an audio mixer parameter that is expressed in decibels.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight.IO.Binding
{
	public class BindSettingToMixerParameter : BindSettingFloat
    {
        [Header("References")]
        [SerializeField] private AudioMixer mixer;

        [Header("Settings")]
        [SerializeField] private float minDb = -80f;
        [SerializeField] private float maxDb;

        [SerializeField] private string parameterName = "volume";

        protected override void Set(float value)
        {
            // The value is squared before conversion. For example, 0.5 becomes 0.25, and
            // 20·log10(0.25) gives about -12 dB; a value of 1 gives 0 dB.
            float linear = value * value;

            // A linear level of 0.0001 or less (a setting of 0.01 or less) would give -80 dB or
            // lower, so it goes straight to minDb.
            if (linear <= 0.0001f)
            {
                mixer.SetFloat(parameterName, minDb);
                return;
            }

            float dB = Mathf.Log10(linear) * 20f;

            dB = Mathf.Clamp(dB, minDb, maxDb);

            mixer.SetFloat(parameterName, dB);
        }
    }
}
