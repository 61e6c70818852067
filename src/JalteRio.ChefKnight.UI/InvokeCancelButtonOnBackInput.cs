/*
 * Clicks the attached Button whenever the shared input listener's Cancel action is performed while
 * this component is active.
 */
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(Button))]
    public class InvokeCancelButtonOnBackInput : MonoBehaviour
    {
        [SerializeField]
        private Button _button;

        private void OnEnable() => InputListener.Instance.Cancel.performed += ClickButton;

        private void OnDisable()
        {
            // The HasInstance check avoids reaching for the listener once it no longer exists.
            if (InputListener.HasInstance) InputListener.Instance.Cancel.performed -= ClickButton;
        }

        private void ClickButton(InputAction.CallbackContext callbackContext)
        {
            if (isActiveAndEnabled)
            {
                _button.onClick.Invoke();
            }
        }
    }
}
