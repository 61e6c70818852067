/*
 * Writes the application version, prefixed with "v", into a TextMeshPro label each time the object
 * is enabled.
 */
using TMPro;
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class BindApplicationVersion : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;
        private void OnEnable()
        {
            _text.text = "v" + Application.version;
        }
    }
}
