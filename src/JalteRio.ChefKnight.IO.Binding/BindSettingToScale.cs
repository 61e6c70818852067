/*
 * Scales a Transform uniformly by a float setting; for example, 0.5 gives a localScale of (0.5,
 * 0.5, 0.5).
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public class BindSettingToScale : BindSettingFloat
	{
		[SerializeField] private Transform _toChange;
		protected override void Set(float intensity) => _toChange.localScale = new(intensity, intensity, intensity);
	}
}
