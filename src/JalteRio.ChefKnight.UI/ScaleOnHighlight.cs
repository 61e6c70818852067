/*
 * Enlarges the element while it is pointed at or selected, or while a Toggle on the same object is
 * on. Every pointer, selection and disable event sets one flag and recomputes the scale from the
 * base scale captured in Awake.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    // Scales the element up while it is hovered/selected, or while its toggle is on.
    public class ScaleOnHighlight : MonoBehaviour,
            IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private float _highlightScale = 1.1f;
        private Vector3 _baseScale = Vector3.one;
        private Toggle _toggle;
        private bool _highlighted;

        private void Awake()
        {
            _baseScale = transform.localScale;
            _toggle = GetComponent<Toggle>();
        }

        /// <summary>
        /// Clears the hover state on disable so a re-enabled element does not stay enlarged.
        /// </summary>
        private void OnDisable() => SetHighlighted(false);

        public void OnPointerEnter(PointerEventData eventData) => SetHighlighted(true);
        public void OnPointerExit(PointerEventData eventData) => SetHighlighted(false);
        public void OnSelect(BaseEventData eventData) => SetHighlighted(true);
        public void OnDeselect(BaseEventData eventData) => SetHighlighted(false);

        public void RefreshToggleHighlightState()
        {
            // An on toggle keeps the element large after the pointer leaves; for example, a base
            // of 1 with a factor of 1.1 gives 1.1.
            bool on = _highlighted || (_toggle && _toggle.isOn);
            transform.localScale = on ? _baseScale * _highlightScale : _baseScale;
        }

        private void SetHighlighted(bool highlighted)
        {
            _highlighted = highlighted;
            RefreshToggleHighlightState();
        }
    }
}
