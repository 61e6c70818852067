/*
 * Drives full-screen fades by animating the alpha of a URP full-screen pass material. It wraps
 * scene loads and GameObject swaps in a fade to opaque, the change, then a fade back. The asset
 * registers itself as the static Instance when enabled. Both transitions turn the input listener
 * off during the opaque phase and back on in a finally block, so a cancelled or failed fade still
 * restores input.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.IO;
using JalteRio.Utils.Extensions;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu(menuName = "Screen Transition")]
    public class ScreenTransition : ScriptableObject
    {
        static readonly int ColorID = Shader.PropertyToID("_Color");
        public const float SCENE_LOADED_PROGRESS = 0.9f;

        [SerializeField] FullScreenPassRendererFeature _fadeScreenFeature;
        [SerializeField] AudioClip _audio;

        AsyncOperation _sceneLoad;

        public static ScreenTransition Instance { get; private set; }
        public FullScreenPassRendererFeature FadeFeature => _fadeScreenFeature;

        void OnEnable()
        {
            Instance = this;
        }

        /// <summary>
        /// True only from the moment MoveScene starts a load until that load completes.
        /// </summary>
        public bool IsTransitioning => _sceneLoad is { isDone: false };

        public async UniTask MoveScene(int sceneBuildIndex, float fadeDuration = 1f,
            CancellationToken cancellationToken = default)
        {
            // Awaiting a canceled task throws OperationCanceledException, so a second call while a
            // load is running ends at once without starting another load.
            if (IsTransitioning) await UniTask.FromCanceled(cancellationToken);
            _sceneLoad = SceneManager.LoadSceneAsync(sceneBuildIndex);
            // With activation held, Unity stops the load at 0.9 progress, which is what
            // SCENE_LOADED_PROGRESS waits for, so the new scene appears only once the screen is
            // opaque.
            _sceneLoad.allowSceneActivation = false;
            SetInput(false);
            var whenSceneLoaded = _sceneLoad.WaitForProgress(SCENE_LOADED_PROGRESS, cancellationToken: cancellationToken);
            try
            {
                await UniTask.WhenAll(whenSceneLoaded, Fade(0f, 1f, fadeDuration, cancellationToken));
            }
            finally
            {
                SetInput(true);
                // Set in finally so the scene still activates if the wait or the fade is canceled.
                _sceneLoad.allowSceneActivation = true;
            }
            await Fade(1f, 0f, fadeDuration, cancellationToken);
        }

        public async UniTask ChangeActiveGameObjects(GameObject[] toActivate, GameObject[] toDeactivate,
            float fadeDuration = 1f, CancellationToken cancellationToken = default)
        {
            SetInput(false);
            try
            {
                await Fade(0f, 1f, fadeDuration, cancellationToken);
                toDeactivate.SetActive(false);
                toActivate.SetActive(true);
            }
            finally
            {
                SetInput(true);
            }
            await Fade(1f, 0f, fadeDuration, cancellationToken);
        }

        public async UniTask Fade(float from, float to, float duration, CancellationToken cancellationToken = default)
        {
            _fadeScreenFeature.SetActive(true);
            bool canceled = await Fade(from, to, duration).ToUniTask(cancellationToken).SuppressCancellationThrow();
            // The pass stays on after a fade to a nonzero alpha, and is turned off after a fade to
            // zero or after a cancellation.
            _fadeScreenFeature.SetActive(!canceled && !Mathf.Approximately(to, 0f));
            if (canceled) throw new OperationCanceledException(cancellationToken);
        }

        public static void SetInput(bool enabled)
        {
            var input = InputListener.Instance;
            if (input) input.enabled = enabled;
        }

        MotionHandle Fade(float from, float to, float duration)
        {
            var material = _fadeScreenFeature.passMaterial;
            var originalColor = (Color) material.GetVector(ColorID);
            var color = originalColor;

            color.a = from;
            var fromColor = color;

            color = originalColor;
            color.a = to;

            // Only alpha changes, and RGB comes from the material's current color. Realtime
            // scheduling keeps the fade running even when the time scale is zero.
            return LMotion.Create(fromColor, color, duration)
                .WithEase(Ease.Linear)
                .WithScheduler(MotionScheduler.UpdateRealtime)
                .BindToMaterialColor(material, ColorID);
        }
    }
}
