/*
 * Scrolls a skill-tree ScrollRect so that a newly selected skill is centered, but only when the
 * selection came from keyboard or gamepad navigation. Navigate input records the device and the
 * frame number. Skill selection events check that record and start a LitMotion tween on the
 * content's anchoredPosition. Dragging cancels the tween and blocks new ones until the drag ends.
 * Subscriptions are added in OnEnable and removed in OnDisable.
 */
using JalteRio.ChefKnight.IO;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI.SkillTree
{
    [RequireComponent(typeof(ScrollRect))]
    public class ScrollRectControllerInput : MonoBehaviour, IBeginDragHandler, IEndDragHandler
    {
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private float _duration = 0.2f;
        [SerializeField] private Ease _ease = Ease.OutSine;

        /// <summary>
        /// Tween currently moving the content. It is cancelled before a new one starts so two
        /// tweens never drive anchoredPosition at once.
        /// </summary>
        private MotionHandle _handle;
        private bool _lastNavigationWasKeyboard;
        private bool _lastNavigationWasGamepad;
        private bool _isDragging;
        /// <summary>
        /// How many frames after a keyboard navigate a selection still counts as coming from that
        /// navigate.
        /// </summary>
        private const int NavigationFrameGrace = 1;
        private int _lastNavigationFrame = -1;

        private void OnEnable()
        {
            DisplayTooltipOnHover.OnSkillSelected += OnSkillSelected;
            InputListener.Instance.Navigate.performed += OnNavigatePerformed;
        }

        private void OnDisable()
        {
            DisplayTooltipOnHover.OnSkillSelected -= OnSkillSelected;
            // InputListener may already be gone during teardown, so it is checked before
            // unsubscribing.
            if (InputListener.HasInstance) InputListener.Instance.Navigate.performed -= OnNavigatePerformed;
        }

        private void OnSkillSelected(RectTransform skillTransform)
        {
            if (!ShouldCenterOnSelection() || !_scrollRect || !_scrollRect.content || !skillTransform)
                return;

            var contentPosInViewport   = (Vector2)_scrollRect.transform.InverseTransformPoint(_scrollRect.content.position);
            var skillPosInViewport     = (Vector2)_scrollRect.transform.InverseTransformPoint(skillTransform.position);
            // Setting anchoredPosition to content minus skill position moves the skill to the
            // viewport's origin. For example, content at (0,0) and skill at (300,-120) give a
            // target of (-300,120).
            var diff = contentPosInViewport - skillPosInViewport;

            // math.select keeps diff on axes the ScrollRect can scroll. On a fixed axis it uses
            // the content's current viewport position instead.
            diff = math.select(contentPosInViewport, diff, new bool2(_scrollRect.horizontal, _scrollRect.vertical));

            _handle.TryCancel();

            _handle = LMotion
                        .Create(_scrollRect.content.anchoredPosition, diff, _duration)
                        .WithEase(_ease)
                        .WithScheduler(MotionScheduler.UpdateRealtime)
                        .BindToAnchoredPosition(_scrollRect.content);
        }

        private void OnNavigatePerformed(InputAction.CallbackContext ctx)
        {
            var navigation = ctx.ReadValue<Vector2>();
            if (navigation == Vector2.zero)
                return;

            var device = ctx.control.device;
            _lastNavigationWasKeyboard = device is Keyboard;
            _lastNavigationWasGamepad  = device is Gamepad;

            // Navigation from any other device wipes the record. This sets the frame back to -1.
            if (!_lastNavigationWasKeyboard && !_lastNavigationWasGamepad)
            {
                ClearNavigationInput();
                return;
            }

            _lastNavigationFrame = Time.frameCount;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _isDragging = true;
            _handle.TryCancel();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _isDragging = false;
        }

        private bool ShouldCenterOnSelection()
        {
            if (_isDragging || !InputListener.Instance)
                return false;

            if (InputListener.Instance.CurrentControlScheme == InputListener.ControlScheme.KeyboardAndMouse)
                return _lastNavigationWasKeyboard && (Time.frameCount - _lastNavigationFrame <= NavigationFrameGrace);

            // In other schemes, a gamepad navigate or an empty record (frame -1) allows centering.
            return _lastNavigationWasGamepad || _lastNavigationFrame < 0;
        }

        private void ClearNavigationInput()
        {
            _lastNavigationFrame  = -1;
            _lastNavigationWasKeyboard = false;
            _lastNavigationWasGamepad  = false;
        }
    }
}
