/*
 * Writes an int setting directly into Application.targetFrameRate.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public class BindSettingToTargetFramerate : BindSettingInt
	{
		protected override void Set(int value) => Application.targetFrameRate = value;
	}
}
