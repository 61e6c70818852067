/*
 * Mirrors the platform user's display name into a label and hides this object while there is no
 * name to show. The name-change handler is added in Awake and removed in OnDestroy, so it keeps
 * firing while the object is inactive. That is what lets a later non-empty name switch the object
 * back on.
 */
using JalteRio.ChefKnight.IO;
using TMPro;
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    public class BindPlatformUserName : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;
        [SerializeField, Tooltip("Also show the bar where sign-in is not required, such as Steam.")]
        private bool _showWhenSignInNotRequired;
        [SerializeField, Tooltip("Elide names longer than this. Zero means never elide.")]
        private int _maxCharacters;
        
        private void Awake()
        {
            PlatformUser.DisplayNameChanged += SetName;
            SetName(PlatformUser.DisplayName);
        }

        private void OnDestroy()
        {
            PlatformUser.DisplayNameChanged -= SetName;
        }

        private void SetName(string displayName)
        {
            // On platforms without required sign-in, the name is blanked unless the inspector flag
            // allows it, and the blank name then hides the object.
            if (!_showWhenSignInNotRequired && !PlatformUser.RequiresSignIn)
            {
                // Do not show self just because we happen to know the authenticated username.
                displayName = string.Empty;
            }

            if (_maxCharacters > 0 && !string.IsNullOrEmpty(displayName) && displayName.Length > _maxCharacters)
            {
                // Keeps the result at exactly _maxCharacters including the ellipsis: with a limit
                // of 5, "Alexander" becomes "Alex…".
                displayName = displayName.Substring(0, _maxCharacters - 1) + "…";
            }
            // Unity null check, so a missing label still lets the show or hide step below run.
            if (_text)
            {
                _text.text = displayName;
            }

            var isActive = !string.IsNullOrEmpty(displayName);
            if (gameObject.activeSelf != isActive)
            {
                gameObject.SetActive(isActive);
            }
        }
    }
}
