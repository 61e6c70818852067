/*
 * Adds one to the kitchen UI manager's input-disabling counter while this object is enabled and
 * removes it on disable.
 */
namespace JalteRio.ChefKnight.UI;
using UnityEngine;

public class DisableInputOnEnable: MonoBehaviour {
    private void OnEnable() {
        KitchenUIManager.Instance.InputDisablingCounter++;
    }

    private void OnDisable() {
        KitchenUIManager.Instance.InputDisablingCounter--;
    }
}
