/*
 * Drives the Bloom intensity of a Volume profile from a float setting, and turns Bloom off
 * entirely at zero or below.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace JalteRio.ChefKnight.IO.Binding
{
	public class BindSettingToVolumeIntensity : BindSettingFloat
	{
		[SerializeField] private Volume _volume;
		private Bloom _bloom;
		private void Awake()
		{
			// If the profile has no Bloom override, the component destroys itself.
			if (!_volume.profile.TryGet(out _bloom)) Destroy(this);
		}
		protected override void Set(float intensity)
		{
			_bloom.active = intensity > 0;
			_bloom.intensity.value = intensity;
		}
    }
}
