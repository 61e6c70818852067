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

        private void ClickButton(InputAction.CallbackContext callbackContext)
        {
            if (isActiveAndEnabled)
            {
                _button.onClick.Invoke();
            }
        }
    }
}
