/*
 * Shows a modal text box with a localized title and body and a single confirm button, reached
 * through the static Instance that Awake sets before hiding the object. Show sets both strings and
 * stores the callback. It can also move the box under another transform, then selects the confirm
 * button and activates the box. InvokeConfirm moves the box back under the parent recorded in
 * Awake, hides it and then runs the stored callback.
 */
using JalteRio.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    public class TextBox : MonoBehaviour
    {
        [SerializeField] private LocalizeStringEvent _title;
        [SerializeField] private LocalizeStringEvent _body;
        [SerializeField] private Button _confirm;

        private UnityEngine.Transform _defaultParent;
        private UnityEngine.Events.UnityAction _confirmCallback;

        /// <summary>
        /// The most recent Awake sets this, so a second TextBox replaces the first.
        /// </summary>
        public static TextBox Instance { get; private set; }

        private void Awake()
        {
            _defaultParent = transform.parent;
            Instance = this;
            gameObject.SetActive(false);
        }

        public void Show(
            LocalizedString title,
            LocalizedString body,
            UnityEngine.Events.UnityAction confirmCallback,
            UnityEngine.Transform parent = null
        )
        {
            _title.StringReference = title;
            _body.StringReference = body;

            // With no parent passed, the box stays under its current parent.
            if (parent)
            {
                transform.SetParent(parent);
            }

            _confirmCallback = confirmCallback;

            _confirm.Select();
            gameObject.SetActive(true);
        }

        /*
         * Called externally.
         */
        public void InvokeConfirm()
        {
            transform.SetParent(_defaultParent);
            gameObject.SetActive(false);

            _confirmCallback?.Invoke();
        }
    }
}
