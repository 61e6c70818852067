/*
 * A pooled popup that shows an amount with an icon and color, and can also play a UI-space arc
 * animation. AnimateUiCurve starts an async sequence tied to the object's destroy token. Movement
 * spans the whole duration, while scale rises over the first half and falls to zero over the
 * second, with the fade running alongside the fall. When the sequence finishes uncancelled, the
 * number goes back to the pool through the BuffNumbersSpawner singleton.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    public class BuffNumber : FloatingNumber
    {
        [SerializeField] protected Image _image;

        public void SetProperties(string amountText, Sprite resourceIcon, Color resourceColor)
        {
            _text.text = amountText;
            _image.sprite = resourceIcon;
            _text.color = resourceColor;
        }

        public void SetProperties(uint resourceCount, Sprite resourceIcon, Color resourceColor)
        {
            // A count of 3 becomes "+3".
            SetProperties("+" + resourceCount, resourceIcon, resourceColor);
        }

        /// <summary>
        /// Animates a damage-buff popup in anchored UI space: start at startPosition, travel a short
        /// path with a small arc, scale up to a peak and then down to zero, and fade.
        /// </summary>
        public void AnimateUiCurve(Vector2 startPosition, Vector2 endPosition, float curveHeight,
            float duration, float uiScale)
        {
            AnimateUiCurveAsync(startPosition, endPosition, curveHeight, duration, uiScale,
                destroyCancellationToken).Forget();
        }

        async UniTaskVoid AnimateUiCurveAsync(Vector2 startPosition, Vector2 endPosition, float curveHeight,
            float duration, float uiScale, CancellationToken cancellationToken)
        {
            if (transform is not RectTransform rectTransform)
            {
                // Defensive fallback in case this prefab is not UI-based.
                Animate();
                return;
            }

            SetAlpha(1f);
            rectTransform.anchoredPosition = startPosition;

            // Floors the scale at 0.01 so a zero or negative setting cannot collapse the popup
            // from the start.
            Vector2 baseScale = Vector2.one * Mathf.Max(0.01f, uiScale);
            transform.localScale = baseScale;

            // A 0.85 s duration gives two 0.425 s halves; the floor keeps both halves above zero.
            float safeDuration = Mathf.Max(0.01f, duration);
            float halfDuration = safeDuration * 0.5f;
            Vector2 maxScale = baseScale * Animation.maximumScale;

            // Started but not awaited here, so the movement runs alongside both scale phases.
            var move = LMotion.Create(0f, 1f, safeDuration)
                .WithEase(Animation.movementEase)
                .Bind(rectTransform, (value, target) =>
                {
                    Vector2 position = Vector2.LerpUnclamped(startPosition, endPosition, value);
                    // Mathf.SmoothStep clamps its input, so the lift stays between 0 and
                    // curveHeight even if the ease overshoots; at value 0.5 it adds half of
                    // curveHeight.
                    position.y += Mathf.SmoothStep(0f, curveHeight, value);
                    target.anchoredPosition = position;
                })
                .ToUniTask(cancellationToken);

            // Awaited, so the fade and scale-down below begin only after the peak is reached.
            await LMotion.Create(baseScale, maxScale, halfDuration)
                .WithEase(Animation.scaleUpEase)
                .BindToLocalScaleXY(transform)
                .ToUniTask(cancellationToken);

            // Not awaited, so the fade runs in parallel with the scale-down over the same half.
            var fade = LMotion.Create(1f, 0f, halfDuration)
                .WithEase(Animation.fadeEase)
                .Bind(this, (value, state) => state.SetAlpha(value))
                .ToUniTask(cancellationToken);

            await LMotion.Create(maxScale, Vector2.zero, halfDuration)
                .WithEase(Animation.scaleDownEase)
                .BindToLocalScaleXY(transform)
                .ToUniTask(cancellationToken);

            // Waits until movement and fade have also ended before the number can be released.
            await move;
            await fade;
            
            // Skips the release when the destroy token has fired.
            if (!cancellationToken.IsCancellationRequested)
            {
                ReleaseNumber();
            }
        }
        /// <summary>
        /// Returns this number to the spawner's pool.
        /// </summary>
        public override void ReleaseNumber()
        {
            BuffNumbersSpawner.Instance.ReleaseNumber(this);
        }
    }
}
