/*
 * Copies an int setting into QualitySettings.vSyncCount, where 0 turns vertical sync off.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public class BindSettingToVSync : BindSettingInt
	{
		protected override void Set(int value) => QualitySettings.vSyncCount = value;
	}
	
}
