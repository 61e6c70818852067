/*
 * Zooms a ScrollRect's content from mouse-wheel scroll events or gamepad scroll input. After each
 * zoom step it shifts the content so the chosen anchor point stays fixed on screen. With keyboard
 * and mouse the anchor is the cursor; otherwise it is the viewport centre. Gamepad input only
 * stores an axis value, which Update turns into a zoom step each frame, scaled by frame time.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.Utils;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(ScrollRect))]
    public class UIZoomScroll : MonoBehaviour, IScrollHandler
    {
        [Header("Zoom Settings")] 
        public float zoomSpeed = 0.1f;
        public MinMax zoomBounds = new MinMax(0.5f, 2f);

        [SerializeField] private ScrollRect _scrollRect;
        private float _controllerScroll;
        
        public RectTransform Content => _scrollRect.content;

        /// <summary>
        /// The handler is subscribed for the component's whole lifetime and removed in OnDestroy.
        /// </summary>
        private void Awake() => InputListener.Instance.Scroll.performed += OnScrollPerformed;

        private void OnDestroy()
        {
            if (InputListener.HasInstance) InputListener.Instance.Scroll.performed -= OnScrollPerformed;
        }

        private void Update()
        {
            // When no gamepad axis value is stored, Update does nothing.
            if (Mathf.Approximately(_controllerScroll, 0f)) {
                return;
            }

            // A null event data makes GetZoomAnchor use the viewport centre.
            GetZoomAnchor(null, _scrollRect.viewport, out var zoomAnchorInViewport, out var zoomAnchorWorld);
            OnScroll(_controllerScroll * Time.deltaTime, zoomAnchorInViewport, zoomAnchorWorld);
        }

        private void OnScrollPerformed(InputAction.CallbackContext ctx)
        {
            // Only gamepad scroll is handled here; mouse-wheel zoom arrives through the
            // IScrollHandler.OnScroll path.
            if (ctx.control.device is not Gamepad || !Content || !_scrollRect.viewport || !_scrollRect.content) {
                return;
            }
            _controllerScroll = ctx.ReadValue<Vector2>().y;
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (!Content || !_scrollRect.viewport || !_scrollRect.content) {
                return;
            }

            GetZoomAnchor(eventData, _scrollRect.viewport, out var zoomAnchorInViewport, out var zoomAnchorWorld);
            OnScroll(eventData.scrollDelta.y, zoomAnchorInViewport, zoomAnchorWorld);
        }

        private void OnScroll(float scrollDelta, Vector2 zoomAnchorInViewport, Vector3 zoomAnchorWorld)
        {
            if (Mathf.Approximately(scrollDelta, 0f)) {
                return;
            }

            var currentScale = Content.localScale.x;
            // The step is proportional to the current scale. For example, at scale 1 with delta 1
            // and zoomSpeed 0.1 the result is 1.1. At scale 1.9 with delta 1 the raw value is
            // 2.09, which is clamped to 2.
            var newScale = math.clamp(currentScale + scrollDelta * zoomSpeed * currentScale, zoomBounds.min, zoomBounds.max);
            if (Mathf.Approximately(currentScale, newScale)) {
                return;
            }

            var viewport = _scrollRect.viewport;
            // The anchor's position in content space is recorded before rescaling. Afterwards it
            // shows where that same content point has moved to.
            var previousViewportAnchor =
                Content.InverseTransformPoint(zoomAnchorWorld);
            Content.localScale = Content.localScale.WithX(newScale).WithY(newScale);
            // This gives how far the anchored content point drifted in viewport space. Subtracting
            // that drift from anchoredPosition moves the point back under the anchor.
            var viewportAnchorDelta =
                (Vector2)viewport.InverseTransformPoint(Content.TransformPoint(previousViewportAnchor))
                - zoomAnchorInViewport;
            _scrollRect.content.anchoredPosition -= viewportAnchorDelta;
        }

        private void GetZoomAnchor(PointerEventData eventData, RectTransform viewport, out Vector2 zoomAnchorInViewport, out Vector3 zoomAnchorWorld)
        {
            if (ShouldZoomOnCursor(eventData)) {
                var camera = eventData.enterEventCamera ? eventData.enterEventCamera : eventData.pressEventCamera;
                // Both screen conversions must succeed; if either fails, the code falls through to
                // the centre fallback, which overwrites both out values.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, eventData.position, camera, out zoomAnchorInViewport) &&
                    RectTransformUtility.ScreenPointToWorldPointInRectangle(viewport, eventData.position, camera, out zoomAnchorWorld)) {
                    return;
                }
            }

            zoomAnchorInViewport = viewport.rect.center;
            zoomAnchorWorld = viewport.TransformPoint(zoomAnchorInViewport);
        }

        private static bool ShouldZoomOnCursor(PointerEventData eventData)
        {
            return eventData != null && InputListener.Instance &&
                   InputListener.Instance.CurrentControlScheme == InputListener.ControlScheme.KeyboardAndMouse;
        }
    }
}
