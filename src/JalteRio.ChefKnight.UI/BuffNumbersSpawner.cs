/*
 * Spawns pooled BuffNumber popups. Ordinary popups go to a world position through the base
 * spawner. Damage-buff popups go into the root HUD canvas beside a slot. The first instance
 * registers itself as the static Instance, which BuffNumber uses to return itself. ShowNumbers
 * staggers a batch of popups 300 ms apart.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    public class BuffNumbersSpawner : FloatingNumbersSpawner<BuffNumber>
    {
        /// <summary>
        /// These two offsets are in the root canvas's local units: the start offset is added to the
        /// slot's right-edge midpoint, and the travel is added to the start.
        /// </summary>
        [SerializeField] private Vector2 _damageBuffPopupStartOffset = new(24f, 0f);
        [SerializeField] private Vector2 _damageBuffPopupTravel = new(96f, 0f);
        [SerializeField, Min(0.01f)] private float _damageBuffPopupDuration = 0.85f;
        [SerializeField] private float _damageBuffPopupCurveHeight = 48f;
        /// <summary>
        /// Used as the popup's base local scale, which the animation scales up from and back down
        /// to zero.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _damageBuffPopupUiScale = 80f;

        public static BuffNumbersSpawner Instance { get; private set; }

        protected override void Awake()
        {
            bool TryRegisterSingleton()
            {
                // A later instance destroys its own GameObject and skips base.Awake, so only the
                // registered instance sets up its pool.
                bool instanceDidNotAlreadyExist = Instance == null;
                if (instanceDidNotAlreadyExist)
                {
                    Instance = this;
                    return instanceDidNotAlreadyExist;
                }

                Destroy(gameObject);
                return instanceDidNotAlreadyExist;
            }

            if (!TryRegisterSingleton())
            {
                return;
            }

            base.Awake();
        }

        public BuffNumber ShowNumber(Vector2 spawnPositionWorld, uint resourceCount, Sprite resourceIcon, Color resourceColor)
        {
            // A count of 3 is shown as "+3".
            return ShowNumber(spawnPositionWorld, "+" + resourceCount, resourceIcon, resourceColor);
        }
        public BuffNumber ShowNumber(Vector2 spawnPositionWorld, string amountText, Sprite resourceIcon, Color resourceColor)
        {
            BuffNumber number = GetNumber(spawnPositionWorld);
            number.SetProperties(amountText, resourceIcon, resourceColor);
            number.Animate();
            return number;
        }

        /// <summary>
        /// Spawns a damage-buff popup as a child of the HUD Canvas, at the buff slot, and animates
        /// it along a short curve. Returns false when the slot has no resolvable parent Canvas.
        /// </summary>
        public bool TryShowDamageBuffNumber(RectTransform damageBuffSlot, string amountText, Sprite resourceIcon,
            Color resourceColor)
        {
            // Fails when the slot is missing or destroyed, or has no Canvas above it.
            if (!damageBuffSlot || damageBuffSlot.GetComponentInParent<Canvas>() is not { } sourceCanvas)
            {
                return false;
            }

            // The popup is parented to the root canvas rather than the nearest canvas found above
            // the slot.
            Canvas canvas = sourceCanvas.rootCanvas;
            if (canvas.transform is not RectTransform parent)
            {
                return false;
            }

            // Screen-space overlay canvases need a null camera for RectTransformUtility
            // conversions; other render modes use the canvas's worldCamera.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : canvas.worldCamera;
            // The slot's right-edge midpoint is converted from world space to screen space, then
            // into the root canvas's local space.
            Vector3 rightCenterSlotPositionWorld = GetRightCenterWorldPosition(damageBuffSlot);
            Vector2 rightCenterSlotPositionScreen = RectTransformUtility.WorldToScreenPoint(camera,
                rightCenterSlotPositionWorld);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,
                    rightCenterSlotPositionScreen, camera, out Vector2 rightCenterBuffIconPositionApprox))
            {
                return false;
            }

            // Taken straight from the pool instead of through GetNumber, so all placement is done
            // here.
            BuffNumber number = _pool.Get();
            // Passing false keeps the prefab's local values rather than its world pose.
            number.transform.SetParent(parent, false);
            if (number.transform is RectTransform numberRect)
            {
                // Centered anchors and pivot make anchoredPosition measured from the parent's
                // center.
                numberRect.anchorMin = new Vector2(0.5f, 0.5f);
                numberRect.anchorMax = new Vector2(0.5f, 0.5f);
                numberRect.pivot = new Vector2(0.5f, 0.5f);
            }

            // With the default offsets, a local point of (100, -20) starts the popup at (124, -20)
            // and ends it at (220, -20).
            Vector2 startPosition = rightCenterBuffIconPositionApprox + _damageBuffPopupStartOffset;
            Vector2 endPosition = startPosition + _damageBuffPopupTravel;

            number.SetProperties(amountText, resourceIcon, resourceColor);
            number.AnimateUiCurve(
                startPosition,
                endPosition,
                _damageBuffPopupCurveHeight,
                _damageBuffPopupDuration,
                _damageBuffPopupUiScale);
            return true;
        }

        /// <summary>
        /// Each popup is placed through GetNumber and followed by a 300 ms wait, including after
        /// the last one.
        /// </summary>
        public async UniTaskVoid ShowNumbers(List<ResourceNumberData> resourceNumberData)
        {
            foreach (var data in resourceNumberData)
            {
                BuffNumber number = GetNumber(data.spawnPositionWorld);
                number.SetProperties(data.resourceText, data.resourceIcon, data.resourceColor);
                number.Animate();

                await UniTask.Delay(300);
            }
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so averaging
        /// entries 2 and 3 gives the midpoint of the right edge.
        /// </summary>
        private static Vector3 GetRightCenterWorldPosition(RectTransform rectTransform)
        {
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            return (corners[2] + corners[3]) * 0.5f;
        }
    }
}
