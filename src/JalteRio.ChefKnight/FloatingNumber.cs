/*
 * Base class for floating text that pops out, drifts, fades and hands itself back.
 * AnimateWithMultipliers turns the config into a peak scale and a half duration. AnimationAsync
 * then runs LitMotion tweens on the transform and on the alpha of every child Graphic. After the
 * tweens finish, and if the token is not cancelled, it calls ReleaseNumber, which subclasses
 * implement. The destroy token ends the tweens if the object is destroyed mid-animation.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(TMPro.TextMeshProUGUI))]
    public abstract partial class FloatingNumber : MonoBehaviour
    {
        [SerializeField] protected TMPro.TextMeshProUGUI _text;
        [SerializeField] private FloatingNumberAnimationConfig _config;

        private Graphic[] _graphics;

        protected FloatingNumberAnimationConfig.Animation Animation => _config;

        /// <summary>
        /// The offset is drawn from the config's movement range and added to the current position.
        /// </summary>
        protected Vector2 GetMovementTarget() => (Vector2)transform.position + Animation.movement.Random();

        public abstract void ReleaseNumber();

        protected virtual void Awake()
        {
            // Passing true also collects graphics that are inactive at Awake, so they fade too.
            _graphics = GetComponentsInChildren<Graphic>(true);
        }

        public virtual void Animate(float scale, float halfDuration)
        {
            // Forget runs the animation fire-and-forget; callers get no task to await.
            AnimationAsync(scale, halfDuration, destroyCancellationToken).Forget();
        }

        public virtual void AnimateWithMultipliers(float scaleMultiplier = 1f, float durationMultiplier = 1f)
        {
            // Negative multipliers clamp to zero; with duration 1 and multiplier 1.15, each half
            // lasts 0.575.
            Animate(Animation.maximumScale * Mathf.Max(0f, scaleMultiplier),
                Animation.duration * Mathf.Max(0f, durationMultiplier) * 0.5f);
        }

        public virtual void Animate()
        {
            AnimateWithMultipliers();
        }

        private async UniTaskVoid AnimationAsync(float scale, float halfDuration, System.Threading.CancellationToken cancellationToken)
        {
            // Alpha is reset because a reused instance was last faded to zero.
            SetAlpha(1f);

            // Move Up & Down
            UniTask move = LitMotion.LMotion.Create((Vector2)transform.position, GetMovementTarget(), halfDuration)
                .WithEase(Animation.movementEase)
                .WithLoops(2, LitMotion.LoopType.Yoyo)
                .BindToPositionXY(transform)
                .ToUniTask(cancellationToken);
            // Scale Up
            UniTask scaleUp = LitMotion.LMotion.Create(Vector2.one, new Vector2(scale, scale), halfDuration)
                .WithEase(Animation.scaleUpEase)
                .BindToLocalScaleXY(transform).ToUniTask(cancellationToken);

            // Movement, a two-loop yoyo spanning both halves, keeps running while this waits; fade
            // and scale-down start only after scale-up, so the whole animation takes about two
            // half durations.
            await scaleUp;

            // Fade Out
            UniTask fade = LitMotion.LMotion.Create(1f, 0f, halfDuration)
                .WithEase(Animation.fadeEase)
                .Bind(this, (value, state) => state.SetAlpha(value)).ToUniTask(cancellationToken);
            // Scale Down
            UniTask scaleDown = LitMotion.LMotion.Create(new Vector2(scale, scale), Vector2.zero, halfDuration)
                .WithEase(Animation.scaleDownEase)
                .BindToLocalScaleXY(transform).ToUniTask(cancellationToken);
            await scaleDown;

            await move;
            await fade;

            // Release happens only after all four tweens are awaited and the token is not
            // cancelled.
            if (!cancellationToken.IsCancellationRequested)
            {
                ReleaseNumber();
            }
        }

        protected void SetAlpha(float alpha)
        {
            // Before Awake has collected the graphics there is nothing to fade.
            if (_graphics == null)
            {
                return;
            }

            foreach (Graphic graphic in _graphics)
            {
                // Destroyed child graphics are skipped rather than touched.
                if (!graphic)
                {
                    continue;
                }

                Color c = graphic.color;
                c.a = alpha;
                graphic.color = c;
            }
        }
    }
}
