/*
 * Drives a cooking pot's visuals from a Cooker's events: flame size and lights, flame sprite
 * cycling, water shader boiling, steam, an ingredient splash and a squash-and-stretch pop when a
 * dish finishes. A breathing loop started in OnEnable runs every frame and turns the shared
 * _flameStrength value (0 idle, 1 cooking) into flame scale, light intensity and radius, while the
 * animations started by OnStartedCooking only tween that value, the water material and the steam.
 * The cooking animations share one token, so a new start cancels the previous set; breathing and
 * the pop each have their own token, and OnDisable cancels all three and restores the pop target.
 * Each cooking animation waits until the cooker stops reporting IsCooking and then winds down.
 */
using AYellowpaper.SerializedCollections;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using JalteRio.ChefKnight.Economy;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using System.Threading;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace JalteRio.ChefKnight.Visuals
{
    public class PotVisuals : MonoBehaviour
    {
        [SerializeField] private Cooker _cooker;

        [SerializeField] private Flame _flame;
        [SerializeField] private float _durationUp = 0.25f;
        [SerializeField] private float _durationDown = 0.5f;
        [SerializeField] private float _spritesDelay = 0.4f;

        [SerializeField] private float _idleScale = 0.35f;
        [SerializeField] private float _cookingScale = 1f;
        [SerializeField] private float _idleIntensity = 0.25f;
        [SerializeField] private float _cookingIntensity = 1f;
        [SerializeField] private float _idleRadius = 18f;
        [SerializeField] private float _cookingRadius = 43.8f;
        [SerializeField] private float _idleBreathAmount = 0.05f;
        [SerializeField] private float _cookingBreathAmount = 0.1f;
        [SerializeField] private float _idleBreathSpeed = 1.2f;
        [SerializeField] private float _cookingBreathSpeed = 2f;
        [SerializeField] private Ease _easeUp = Ease.OutBack;
        [SerializeField] private Ease _easeDown = Ease.OutCubic;

        [SerializeField] private ParticleSystem _splash;
        [SerializeField] private Transform _completionPopTarget;
        [SerializeField] private float _completionPopScale = 1.11f;
        [SerializeField] private float _completionPopDuration = 0.35f;
        /// <summary>
        /// Local Y of the point kept fixed while the pop scales: ApplyCompletionPop raises the
        /// target by the gained y scale times 2.25, so going from scale 1 to 1.11 lifts it 0.2475
        /// and the point at -2.25 stays put.
        /// </summary>
        [SerializeField] private float _completionBottomAnchorLocalY = -2.25f;
        /// <summary>
        /// Evaluated from 0 to 1 as an unclamped lerp factor between base scale (0) and
        /// _completionPopScale (1); negative values squash, values above 1 overshoot, and it ends
        /// at 0 so the pop settles back to base size.
        /// </summary>
        [SerializeField] private AnimationCurve _completionPopCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.023f, -1.77f),
            new Keyframe(0.354f, 1.02f),
            new Keyframe(0.918f, -0.107f),
            new Keyframe(1f, 0f));

        [SerializeField] private Water _water;

        private CancellationTokenSource _cts;
        private CancellationTokenSource _breathingCts;
        private CancellationTokenSource _completionPopCts;
        /// <summary>
        /// Resting transform cached in OnEnable; every pop frame is computed from these and every
        /// reset writes them back.
        /// </summary>
        private Vector3 _completionPopBasePosition;
        private Vector3 _completionPopBaseScale;
        /// <summary>
        /// 0 is idle, 1 is cooking; written only by FlameStrengthAnimation's tweens and read every
        /// frame by FlameBreathingAnimation.
        /// </summary>
        private float _flameStrength;

        private static readonly int WAVE_SPEED = Shader.PropertyToID("_WaveSpeed");
        private static readonly int BOIL_RATE = Shader.PropertyToID("_BoilRate");

        [System.Serializable]
        public struct Flame
        {
            public GameObject parent;
            public SpriteRenderer renderer;
            public Light2D[] lights;
            public Sprite[] sprites;

            public readonly bool Active { [MethodImpl(MethodImplOptions.AggressiveInlining)] set => parent.SetActive(value); }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public readonly void SetVisuals(float scale, float intensity, float radius)
            {
                // Only y is set; x is left to FlameSpritesAnimation, which sets it on each sprite
                // change.
                renderer.transform.localScale = renderer.transform.localScale with { y = scale };
                foreach (var light in lights)
                {
                    light.intensity = intensity;
                    light.pointLightOuterRadius = radius;
                }
            }
        }

        [System.Serializable]
        public struct Water
        {
            public SpriteRenderer renderer;
            public ParticleSystem steam;
            public MinMax waveSpeed;
            public MinMax boilRate;
        }

        #region Mono

        private void OnEnable()
        {
            _cooker.StartedCooking += OnStartedCooking;
            _cooker.DishCooked += OnDishCooked;
            _cooker.IngredientAdded += OnIngredientAdded;
            // Cached before any pop runs so the base is the resting transform; with no target
            // assigned it falls back to this object's transform.
            CacheCompletionPopBase();

            _flame.Active = true;
            // Runs for the whole enabled lifetime, showing idle values whenever _flameStrength is
            // 0.
            FlameBreathingAnimation(this.GetCancellationTokenSource(ref _breathingCts)).Forget();
        }

        private void OnDisable()
        {
            _cts.TryCancel();
            _breathingCts.TryCancel();
            _completionPopCts.TryCancel();
            // Restores the target after cancelling, since an interrupted pop would otherwise leave
            // it squashed or stretched.
            ResetCompletionPopTarget();

            _cooker.StartedCooking -= OnStartedCooking;
            _cooker.DishCooked -= OnDishCooked;
            _cooker.IngredientAdded -= OnIngredientAdded;
        }
        #endregion
        #region Event Handling

        void OnStartedCooking()
        {
            // Cancels the previous set so two sets never tween the same values at once.
            _cts.TryCancel();
            var token = this.GetCancellationTokenSource(ref _cts);
            FlameStrengthAnimation(token).Forget();
            FlameSpritesAnimation(token).Forget();
            WaterBoilAnimation(token).Forget();
            EmitSteamAnimation(token).Forget();
        }

        void OnDishCooked()
        {
            if (!_completionPopTarget)
                return;

            // Resetting before restarting means a pop that interrupts another starts from the base
            // transform.
            _completionPopCts.TryCancel();
            ResetCompletionPopTarget();
            CompletionPopAnimation(this.GetCancellationTokenSource(ref _completionPopCts)).Forget();
        }

        async UniTaskVoid CompletionPopAnimation(CancellationToken cancellationToken = default)
        {
            try
            {
                // Tweens 0 to 1 linearly; ApplyCompletionPop maps each value through the curve.
                // Cancellation is swallowed because the code that cancels resets the target
                // itself.
                await LMotion.Create(0f, 1f, _completionPopDuration)
                    .Bind(this, static (value, visuals) => visuals.ApplyCompletionPop(value))
                    .ToUniTask(cancellationToken);
                // Puts the exact cached values back once the tween completes.
                ResetCompletionPopTarget();
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        void CacheCompletionPopBase()
        {
            if (!_completionPopTarget)
                _completionPopTarget = transform;

            _completionPopBasePosition = _completionPopTarget.localPosition;
            _completionPopBaseScale = _completionPopTarget.localScale;
        }

        void ApplyCompletionPop(float animationValue)
        {
            var evaluatedCurve = _completionPopCurve.Evaluate(animationValue);
            // Unclamped so the curve can leave 0..1: a curve value of 1 gives 1.11, while -1.77
            // gives 1 + 0.11 × -1.77 ≈ 0.805, a squash.
            var scaleMultiplier = Mathf.LerpUnclamped(1f, _completionPopScale, evaluatedCurve);
            var targetScale = _completionPopBaseScale * scaleMultiplier;
            var targetPosition = _completionPopBasePosition;
            targetPosition.y += (targetScale.y - _completionPopBaseScale.y) * -_completionBottomAnchorLocalY;

            _completionPopTarget.localScale = targetScale;
            _completionPopTarget.localPosition = targetPosition;
        }

        void ResetCompletionPopTarget()
        {
            if (!_completionPopTarget)
                return;

            _completionPopTarget.localPosition = _completionPopBasePosition;
            _completionPopTarget.localScale = _completionPopBaseScale;
        }

        async UniTaskVoid FlameStrengthAnimation(CancellationToken cancellationToken = default)
        {
            // Starts from the current strength, so a restart during a fade-out ramps up smoothly
            // instead of jumping.
            await LMotion.Create(_flameStrength, 1.0f, _durationUp)
                .WithEase(_easeUp)
                .Bind(this, static (value, visuals) => visuals._flameStrength = value)
                .ToUniTask(cancellationToken);

            // The flame stays at full strength until cooking ends, then eases back to idle.
            await UniTask.WaitWhile(_cooker, static c => c.IsCooking, cancellationToken: cancellationToken);

            await LMotion.Create(_flameStrength, 0f, _durationDown)
                .WithEase(_easeDown)
                .Bind(this, static (value, visuals) => visuals._flameStrength = value)
                .ToUniTask(cancellationToken);
        }

        async UniTaskVoid FlameBreathingAnimation(CancellationToken cancellationToken = default)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Clamped because the OutBack ease overshoots above 1, which would push values
                // past the cooking settings.
                float strength = Mathf.Clamp01(_flameStrength);
                float breathingSpeed = Mathf.Lerp(_idleBreathSpeed, _cookingBreathSpeed, strength);
                float breathingAmount = Mathf.Lerp(_idleBreathAmount, _cookingBreathAmount, strength);
                // Speed is in cycles per second; with idle values (1.2, 0.05) the multiplier
                // swings between 0.95 and 1.05 about 1.2 times a second, and the same factor
                // scales size, intensity and radius together.
                float breathingMultiplier = 1f + Mathf.Sin(Time.time * breathingSpeed * Mathf.PI * 2f) * breathingAmount;

                _flame.SetVisuals(
                    Mathf.Lerp(_idleScale, _cookingScale, strength) * breathingMultiplier,
                    Mathf.Lerp(_idleIntensity, _cookingIntensity, strength) * breathingMultiplier,
                    Mathf.Lerp(_idleRadius, _cookingRadius, strength) * breathingMultiplier);

                await UniTask.Yield(cancellationToken: cancellationToken);
            }
        }

        async UniTaskVoid FlameSpritesAnimation(CancellationToken cancellationToken = default)
        {
            var index = 0;
            // Checked only between delays, so the loop ends at most one delay after cooking stops,
            // leaving the last sprite shown.
            while (_cooker.IsCooking && !cancellationToken.IsCancellationRequested)
            {
                _flame.renderer.sprite = _flame.sprites[index];
                var t = _flame.renderer.transform;
                var scale = t.localScale;
                // X scale is replaced by 1f.GetRandomPolarity() for each new sprite, leaving the y
                // scale that SetVisuals controls.
                scale.x = 1f.GetRandomPolarity();
                t.localScale = scale;

                await UniTask.WaitForSeconds(_spritesDelay, cancellationToken: cancellationToken);
                // Wraps modulo the sprite count so the frames cycle.
                index = (index + 1) % _flame.sprites.Length;
            }
        }

        async UniTaskVoid WaterBoilAnimation(CancellationToken cancellationToken = default)
        {
            // Renderer.material gives this renderer its own material instance, so the shader
            // changes below do not touch other renderers sharing the asset.
            var mat = _water.renderer.material;
            mat.SetFloat(WAVE_SPEED, _water.waveSpeed.max);
            // Unlike the flame, the boil rate always restarts from its minimum, even if a previous
            // fade-out was cut short.
            await LMotion.Create(_water.boilRate.min, _water.boilRate.max, _durationUp)
                .WithEase(_easeUp)
                .BindToMaterialFloat(mat, BOIL_RATE)
                .ToUniTask(cancellationToken);

            await UniTask.WaitWhile(_cooker, static c => c.IsCooking, cancellationToken: cancellationToken);

            // Reads the current value so the fade-out starts from wherever the rate actually is.
            await LMotion.Create(mat.GetFloat(BOIL_RATE), _water.boilRate.min, _durationDown)
                .WithEase(_easeDown)
                .BindToMaterialFloat(mat, BOIL_RATE)
                .ToUniTask(cancellationToken);
            // Wave speed drops only after the boil rate has fully faded.
            mat.SetFloat(WAVE_SPEED, _water.waveSpeed.min);
        }

        async UniTaskVoid EmitSteamAnimation(CancellationToken cancellationToken = default)
        {
            var steam = _water.steam;
            // Steam plays for the whole cooking period and stops once IsCooking turns false.
            steam.Play();
            await UniTask.WaitWhile(_cooker, static c => c.IsCooking, cancellationToken: cancellationToken);

            steam.Stop();
        }

        /// <summary>
        /// Plays the splash for every added ingredient, whether or not the pot is cooking.
        /// </summary>
        void OnIngredientAdded(Resource resource) => _splash.Play();
        #endregion
    }
}
