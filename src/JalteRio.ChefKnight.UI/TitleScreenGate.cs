/*
 * Keeps the main menu hidden behind a sign-in gate while PlatformUser says sign-in is required and
 * no one is signed in. Start either reveals the title screen or arms the gate, which shows the
 * gate visuals and subscribes OnSubmit to the InputListener's Submit action. A press is accepted
 * only when no SystemPrompt is open, no attempt is running and, if required, it comes from a
 * gamepad. An accepted press disarms the gate and starts an async sign-in. Success waits a frame
 * and reveals the menu, and failure arms the gate again. A later SignedOut event arms the gate
 * again while the component is enabled.
 */
using JalteRio.ChefKnight.IO;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Shows a prompt until the player signs in to a platform account.
    /// Confirm with a gamepad to try; Deny re-prompts.
    /// Built for the console pre-cert gate but works anywhere <see cref="PlatformUser"/> is wired.
    /// </summary>
    public partial class TitleScreenGate : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The Main Menu object. Must start inactive in the scene.")]
        private GameObject _titleScreen;

        [SerializeField]
        [Tooltip("The prompt visuals. Must start inactive in the scene.")]
        private GameObject _gateVisuals;

        [Header("Sound")]
        [SerializeField] private UISoundCue _confirmSound;

        [SerializeField]
        [Tooltip("Ignore confirm presses that did not come from a gamepad.")]
        private bool _gamepadOnly = true;

        /// <summary>
        /// Fetched once in Start. ArmGate does not subscribe when it is missing.
        /// </summary>
        private InputListener _input;
        /// <summary>
        /// Keeps Submit subscriptions paired, so arming twice cannot add OnSubmit twice.
        /// </summary>
        private bool _armed;
        private bool _signingIn;

        private void OnEnable() => PlatformUser.SignedOut += OnSignedOut;

        private void OnDisable()
        {
            PlatformUser.SignedOut -= OnSignedOut;

            // Unsubscribes so a disabled gate cannot react to Submit.
            DisarmGate();
        }

        private void Start()
        {
            _input = MMPersistentSingleton<InputListener>.Instance;

            if (!PlatformUser.RequiresSignIn || PlatformUser.IsSignedIn)
            {
                RevealTitleScreen();
                return;
            }

            ArmGate();
        }

        private void RevealTitleScreen()
        {
            DisarmGate();

            _gateVisuals.SetActive(false);
            _titleScreen.SetActive(true);
        }

        private void ArmGate()
        {
            _titleScreen.SetActive(false);
            _gateVisuals.SetActive(true);

            // The visuals switch even when subscribing is skipped, so the gate is shown with no
            // press able to pass it.
            if (_armed || !_input)
            {
                return;
            }

            _input.Submit.performed += OnSubmit;
            _armed = true;
        }

        private void DisarmGate()
        {
            if (!_armed)
            {
                return;
            }

            _armed = false;
            _input.Submit.performed -= OnSubmit;
        }

        private void OnSubmit(InputAction.CallbackContext context)
        {
            if (SystemPrompt.IsOpen)
            {
                return;
            }

            // One native prompt at a time.
            if (_signingIn)
            {
                return;
            }

            InputDevice device = context.control.device;

            // A keyboard press is ignored while the gate stays armed, and the next gamepad press
            // still counts.
            if (_gamepadOnly && device is not Gamepad)
            {
                return;
            }

            _confirmSound.Play(transform.position);

            // Disarming here means presses during the attempt never reach OnSubmit.
            DisarmGate();

            SignInAsync(device, destroyCancellationToken).Forget();
        }

        /// <summary>
        /// The pressing device is passed on so the platform can sign in the user for that
        /// controller.
        /// </summary>
        private async UniTaskVoid SignInAsync(InputDevice device, System.Threading.CancellationToken cancellationToken)
        {
            _signingIn = true;

            bool signedIn;

            try
            {
                signedIn = await PlatformUser.TrySignInAsync(device, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Scene teardown. Nothing to re-arm into.
                return;
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so a later attempt is never
                // blocked.
                _signingIn = false;
            }

            if (signedIn)
            {
                // Keep the gate up until the native prompt has cleared.
                await UniTask.NextFrame(cancellationToken);

                RevealTitleScreen();
            }
            else
            {
                // Arms the gate again on a failed or declined sign-in, so pressing again retries.
                ArmGate();
            }
        }

        // Covers a later sign-out: the gate is armed again.
        private void OnSignedOut()
        {
            if (!PlatformUser.RequiresSignIn)
            {
                return;
            }

            ArmGate();
        }
    }
}
