/*
 * Confines the cursor to the window while the setting is on; otherwise it unlocks it.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public class BindSettingToConfineCursor : BindSettingBool
	{
		protected override void Set(bool value) => Cursor.lockState = value ? CursorLockMode.Confined : CursorLockMode.None;
    }
}
