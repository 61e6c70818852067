using JalteRio.Utils;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Moves between _toggles with the UI/ChangeTab action.
    /// </summary>
    [RequireComponent(typeof(ToggleGroup))]
    public class ToggleCollectionTabSwitch : MonoBehaviour
    {
        [SerializeField] private Toggle[] _toggles;

        private InputSystemUIInputModule _inputSystem;
        private InputAction _tabChange;

        private void OnEnable()
        {
            if (_inputSystem == null)
            {
                // Cached after the first find, and inactive objects are included so a disabled
                // module still counts.
                _inputSystem = FindAnyObjectByType<InputSystemUIInputModule>(FindObjectsInactive.Include);
            }

            if (_inputSystem == null)
            {
                return;
            }

            // Looked up on every enable; OnDisable unsubscribes from this same action.
            _tabChange = _inputSystem.actionsAsset.FindAction("UI/ChangeTab");

            if (_tabChange != null)
            {
                _tabChange.performed += OnTabChange;
            }
        }

        private void OnDisable()
        {
            if (_tabChange != null)
            {
                _tabChange.performed -= OnTabChange;
            }
        }

        private void OnTabChange(InputAction.CallbackContext context)
        {
            Toggle GetToggle(int offset)
            {
                // With fewer than two toggles there is nowhere to switch to.
                if (_toggles.Length < 2)
                {
                    return null;
                }

                int index = GetActiveToggleIndex(_toggles);

                if (index == -1)
                {
                    // When no toggle is on, the first is picked whatever the direction.
                    return _toggles[0];
                }

                // Math.Repeat must keep the result within 0..Length-1, for example index 0 with
                // offset -1.
                return _toggles[Math.Repeat(index + offset, _toggles.Length)];
            }

            static int GetActiveToggleIndex(System.ReadOnlySpan<Toggle> toggles)
            {
                for (int i = 0; i < toggles.Length; i++)
                {
                    if (toggles[i].isOn)
                    {
                        return i;
                    }
                }

                return -1;
            }

            // Rounding turns the axis into a step: 0.4 becomes 0 and is ignored, -1 goes back one
            // tab, and 2 moves two tabs.
            int change = Mathf.RoundToInt(context.ReadValue<float>());

            if (change == 0)
            {
                return;
            }

            Toggle other = GetToggle(change);

            if (other)
            {
                // ToggleGroup won't switch toggles without unity's event system, so set it manually.
                other.isOn = true;
            }
        }
    }
}
