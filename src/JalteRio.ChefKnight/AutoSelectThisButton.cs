/*
 * Moves UI selection onto this object's Selectable when the object is enabled and no active object
 * is selected. When an instance is disabled it passes selection on to another instance. All
 * instances share one static event: each enabled instance subscribes to it, and a disabling
 * instance raises it with its own GameObject so every other instance retries. The selection itself
 * happens one frame later, or two frames with hasUnpriority, after checking again that this
 * component is still alive and enabled.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(Selectable))]
    public class AutoSelectThisButton : MonoBehaviour
    {
        /// <summary>
        /// When set, selection waits an extra frame and gives up if another active object was
        /// selected in the meantime, so instances without it take precedence.
        /// </summary>
        [SerializeField] bool hasUnpriority;
        Selectable _selectable;
        static UnityAction<GameObject> OnDefaultButtonDisabled;

        void Awake()
        {
            _selectable = GetComponent<Selectable>();
        }

        void OnEnable()
        {
            OnDefaultButtonDisabled += TrySelectThis;
            TrySelectThis(new InputAction.CallbackContext());
        }

        void OnDisable()
        {
            OnDefaultButtonDisabled -= TrySelectThis;
            OnDefaultButtonDisabled?.Invoke(gameObject);
        }

        void TrySelectThis(GameObject go)
        {
            if (go != gameObject) TrySelectThis(new InputAction.CallbackContext());
        }

        void TrySelectThis(InputAction.CallbackContext callbackContext)
        {
            var currentSelectedGameObject = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // A selected object that is inactive in the hierarchy counts as no selection, so this
            // instance may take over.
            if (!isActiveAndEnabled || !_selectable.IsInteractable() || currentSelectedGameObject != null &&
                currentSelectedGameObject.activeInHierarchy)
                return;

            SelectThis().Forget();
        }

        async UniTaskVoid SelectThis()
        {
            // this == null catches a destroyed component, and the destroy token ends the wait
            // early.
            if (await UniTask.NextFrame(destroyCancellationToken).SuppressCancellationThrow() ||
                this == null || !isActiveAndEnabled) return;
            if (hasUnpriority)
            {
                if (await UniTask.NextFrame(destroyCancellationToken).SuppressCancellationThrow() ||
                    this == null || !isActiveAndEnabled) return;
                var newCurrentObject = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
                if (newCurrentObject != null && newCurrentObject.activeInHierarchy) return;
            }

            var eventSystem = EventSystem.current;
            if (eventSystem == null || this == null || !isActiveAndEnabled) return;
            eventSystem.SetSelectedGameObject(gameObject);
        }
    }
}
