/*
 * Shows the ingredient stack count from the run's resource inventory, updating on each resource
 * gain and resetting to 0 when a run starts. It subscribes to RunManager's static events only
 * while enabled.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight.UI;

public class GooCounter : MonoBehaviour {
    [SerializeField] private TextMeshProUGUI counterText;
    
    private void OnEnable() {
        RunManager.OnGainResource += UpdateCounter;
        RunManager.OnRunStarted += Reset;
    }

    private void UpdateCounter(Inventory<ItemUnion> inventory) {
        // If several ingredient entries exist, the text ends on the last one's stacks, and with
        // none it is left unchanged.
        foreach (var so in inventory) {
            if (so.obj.IsIngredient) {
                counterText.text = so.stacks.ToString();
            }
        }
    }

    private void OnDisable() {
        // Unsubscribing here stops the static events from calling into a disabled or destroyed
        // component.
        RunManager.OnGainResource -= UpdateCounter;
        RunManager.OnRunStarted -= Reset;
    }

    private void Reset()
    {
        counterText.text = "0";
    }
}
