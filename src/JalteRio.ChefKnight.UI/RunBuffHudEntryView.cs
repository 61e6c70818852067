/*
 * Fills one HUD entry with an icon, tint and amount text; the definition overload takes icon and
 * tint from the buff definition and formats the total with float.ToString.
 */
using JalteRio.ChefKnight.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace JalteRio.ChefKnight.UI
{
    public class RunBuffHudEntryView : MonoBehaviour
    {
        [SerializeField]
        private Image _icon;
        [SerializeField]
        private TextMeshProUGUI _amountText;

        public void SetState(RunBuffDefinition definition, float totalAmount)
        {
            SetState(definition.Icon, definition.Tint, totalAmount.ToString());
        }

        public void SetState(Sprite icon, Color tint, string amountText)
        {
            if (_icon)
            {
                _icon.sprite = icon;
                // Sprite converts to false when null, so a missing icon hides the image instead of
                // showing an empty one.
                _icon.enabled = icon;
            }

            if (_amountText)
            {
                _amountText.text = amountText;
                // The tint colours the amount text, not the icon.
                _amountText.color = tint;
            }
        }
    }
}
