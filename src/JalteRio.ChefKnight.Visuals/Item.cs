/*
 * Pooled sprite visual for a game item, with extension methods that set its sprite, sorting and
 * tier from an item description. Tier drives a particle effect and a rainbow shader keyword on the
 * renderer's material. The pool activates and deactivates instances through IsActive; deactivation
 * resets the effects and parks the object under the pool's transform. PlaySeasoningCompleteFlash
 * lazily builds a child overlay renderer and tweens its alpha and scale with LitMotion. Both
 * OnDisable and the IsActive setter stop any running flash, so a reused instance never shows a
 * leftover overlay.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    public static class ItemExtensions
    {
        public static void Init(this Item itemVisuals, Sprite sprite, int sortingLayer, int sortingIndex = 10)
        {
            var renderer = itemVisuals.Renderer;
            renderer.sprite = sprite;
            renderer.sortingLayerID = sortingLayer;
            renderer.sortingOrder = sortingIndex;
        }

        /// <summary>
        /// Non-dishes get tier 0, which turns the particle effect and rainbow keyword off, so a
        /// reused instance drops any earlier dish styling.
        /// </summary>
        public static void Init(this Item itemVisuals, in Economy.ItemUnion item, int sortingLayer, int sortingIndex = 10)
        {
            itemVisuals.Init(item.Icon, sortingLayer, sortingIndex);
            if (item.IsDish)
                itemVisuals.Tier = item.dish.tier;
            else
                itemVisuals.Tier = 0;
        }
    }

    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class Item : MonoBehaviour, IPoolable<Item>
    {
        private const string RAINBOW_KEYWORD = "_RAINBOW_ON";
        private const string WHITE_FLASH_MATERIAL_RESOURCE_PATH = "Materials/Sprite White Flash";

        [SerializeField] private SpriteRenderer _renderer;

        [SerializeField] private ParticleSystem _specialVfx;

        [Header("Seasoning Complete Flash")]
        [SerializeField] private Material _whiteFlashMaterial;
        [SerializeField, Min(0f)] private float _whiteFlashDuration = 0.12f;
        [SerializeField] private Color _whiteFlashColor = Color.white;
        [SerializeField, Min(1f)] private float _whiteFlashScaleMultiplier = 1.25f;
        [SerializeField] private int _whiteFlashSortingOrderOffset = 1;

        private MultiPool<Item>.Handle _handle;
        private SpriteRenderer _whiteFlashOverlay;
        private MotionHandle _whiteFlashMotion;
        private static Material _fallbackWhiteFlashMaterial;

        /// <summary>
        /// Returned by reference so the pool can write its handle straight into this field.
        /// </summary>
        public ref MultiPool<Item>.Handle Pool => ref _handle;

        public byte Tier
        {
            // Reading _renderer.material gives this renderer its own material instance, so the
            // keyword changes affect only this item. Tier 1 plays the particles, and tier 2 or
            // higher also enables the rainbow keyword.
            set
            {
                if (value > 0)
                {
                    _specialVfx.gameObject.SetActive(true);
                    _specialVfx.Play();
                    if (value > 1)
                        _renderer.material.EnableKeyword(RAINBOW_KEYWORD);
                    return;
                }
                _specialVfx.gameObject.SetActive(false);
                _renderer.material.DisableKeyword(RAINBOW_KEYWORD);
            }
        }

        public bool IsActive
        {
            get => gameObject.activeSelf;
            set
            {
                // Setting the current state again is a no-op, so the reset below runs only on a
                // real active-to-inactive change.
                if (value == IsActive)
                    return;

                if (!value)
                {
                    StopWhiteFlash();
                    _renderer.material.DisableKeyword(RAINBOW_KEYWORD);
                    _specialVfx.gameObject.SetActive(false);
                    _specialVfx.Clear();
                
                    // Reparenting to the pool with a zeroed local pose keeps an idle instance from
                    // following whatever it was last attached to.
                    transform.SetParent(Pool.pool.transform, false);
                    transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                }

                gameObject.SetActive(value);
            }
        }

        public SpriteRenderer Renderer => _renderer;

        private void OnDisable()
        {
            StopWhiteFlash();
            // Restores the prefab's scale so any scaling applied while active does not carry over
            // into the next use.
            transform.localScale = Pool.Prefab.transform.localScale;
        }

        private void OnDestroy()
        {
            _whiteFlashMotion.TryCancel();
        }

        public void PlaySeasoningCompleteFlash()
        {
            // The flash needs a visible sprite and a positive duration. Otherwise nothing is
            // created or animated.
            if (!isActiveAndEnabled || !_renderer || !_renderer.sprite || _whiteFlashDuration <= 0f)
                return;

            var flashRenderer = GetWhiteFlashOverlay();
            if (!flashRenderer)
                return;

            // Copying the main renderer's display settings makes the overlay trace the same shape.
            // The positive sorting offset draws it on top.
            flashRenderer.sprite = _renderer.sprite;
            flashRenderer.flipX = _renderer.flipX;
            flashRenderer.flipY = _renderer.flipY;
            flashRenderer.drawMode = _renderer.drawMode;
            flashRenderer.size = _renderer.size;
            flashRenderer.maskInteraction = _renderer.maskInteraction;
            flashRenderer.sortingLayerID = _renderer.sortingLayerID;
            flashRenderer.sortingOrder = _renderer.sortingOrder + _whiteFlashSortingOrderOffset;
            flashRenderer.color = _whiteFlashColor;
            flashRenderer.transform.localScale = Vector3.one * _whiteFlashScaleMultiplier;
            flashRenderer.gameObject.SetActive(true);

            // Cancelling first lets a repeated call restart the flash from full strength. The
            // static lambda receives this item as state, so no closure is captured.
            _whiteFlashMotion.TryCancel();
            _whiteFlashMotion = LMotion.Create(0f, 1f, _whiteFlashDuration)
                .Bind(this, static (progress, item) => item.ApplyWhiteFlash(progress));
        }

        private SpriteRenderer GetWhiteFlashOverlay()
        {
            if (_whiteFlashOverlay)
                return _whiteFlashOverlay;

            // The overlay is created once per item and then reused. It starts inactive until a
            // flash shows it.
            var overlayObject = new GameObject("White Flash Overlay");
            overlayObject.transform.SetParent(transform, false);

            _whiteFlashOverlay = overlayObject.AddComponent<SpriteRenderer>();
            _whiteFlashOverlay.enabled = true;
            _whiteFlashOverlay.gameObject.SetActive(false);
            _whiteFlashOverlay.material = GetWhiteFlashMaterial();
            return _whiteFlashOverlay;
        }

        private Material GetWhiteFlashMaterial()
        {
            if (_whiteFlashMaterial)
                return _whiteFlashMaterial;

            // Lookup order is the serialized material, then a Resources asset, then a material
            // built from the shader. That shader material is static, so it is created at most once
            // and shared by every item.
            _whiteFlashMaterial = Resources.Load<Material>(WHITE_FLASH_MATERIAL_RESOURCE_PATH);
            if (!_whiteFlashMaterial && !_fallbackWhiteFlashMaterial)
            {
                var shader = Shader.Find("ChefKnight/SpriteWhiteFlash");
                if (shader)
                    _fallbackWhiteFlashMaterial = new Material(shader);
            }

            if (!_whiteFlashMaterial)
                _whiteFlashMaterial = _fallbackWhiteFlashMaterial;

            return _whiteFlashMaterial;
        }

        private void ApplyWhiteFlash(float progress)
        {
            if (!_whiteFlashOverlay)
                return;

            // With the defaults, progress 0.5 gives alpha 0.5 (from 1) and scale 1.125 (from 1.25
            // toward 1).
            var color = _whiteFlashColor;
            color.a = Mathf.Lerp(_whiteFlashColor.a, 0f, progress);
            _whiteFlashOverlay.color = color;

            var scaleMultiplier = Mathf.Lerp(_whiteFlashScaleMultiplier, 1f, progress);
            _whiteFlashOverlay.transform.localScale = Vector3.one * scaleMultiplier;

            // The final tween step hides the overlay, so a finished flash leaves nothing drawn.
            if (progress >= 1f)
                _whiteFlashOverlay.gameObject.SetActive(false);
        }

        private void StopWhiteFlash()
        {
            _whiteFlashMotion.TryCancel();
            if (!_whiteFlashOverlay)
                return;
            
            // Resetting the scale here means the next flash starts from a known state after an
            // interrupted one.
            _whiteFlashOverlay.transform.localScale = Vector3.one;
            _whiteFlashOverlay.gameObject.SetActive(false);
        }
    }
}
