/*
 * Runs a single confirmation dialog that survives scene loads. Show finds the instance, adopting
 * one whose Awake has not run yet. Open then fills in the text and option views, freezes both time
 * scales, disables the InputListener and shows the object. One frame later it subscribes the
 * option handlers to the listener's Submit or Cancel actions. A press plays the confirm sound,
 * closes the dialog and then runs that option's callback. Close, which Hide also uses,
 * unsubscribes, restores time and input, and hides the object. The flags _armed, _frozeTime and
 * _blockedInput make each of these steps do nothing when repeated, so opens and closes stay
 * paired.
 */
using JalteRio.ChefKnight.IO;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// System-wide confirmation dialog. Drop the prefab as a root object in the Main Menu scene and
    /// route every prompt through <see cref="Show(PromptText, PromptText, PromptAction)"/> so the
    /// dialog looks and behaves identically wherever it is raised.
    /// </summary>
    public partial class SystemPrompt : MonoBehaviour
    {
        [Header("Text")]
        [SerializeField] private LocalizeStringEvent _titleLocalized;
        [SerializeField] private TMP_Text _titleText;
        [SerializeField] private LocalizeStringEvent _bodyLocalized;
        [SerializeField] private TMP_Text _bodyText;

        [Header("Options")]
        [SerializeField] private PromptOptionView _primaryView;
        [SerializeField] private PromptOptionView _secondaryView;

        [Header("Sound")]
        [SerializeField] private UISoundCue _openSound;
        [SerializeField] private UISoundCue _confirmSound;

        /// <summary>
        /// Set only by Register. Every static entry point goes through it.
        /// </summary>
        private static SystemPrompt _instance;
        /// <summary>
        /// Returns false when there is no instance. Open activates the object and Close deactivates
        /// it, so this reflects the dialog's visibility.
        /// </summary>
        public static bool IsOpen => _instance && _instance.gameObject.activeSelf;

        private PromptAction _primary;
        private PromptAction _secondary;
        private bool _hasSecondary;
        /// <summary>
        /// True only between ArmNextFrame subscribing the handlers and Disarm removing them. Disarm
        /// checks it so it never unsubscribes handlers that were not added.
        /// </summary>
        private bool _armed;
        private bool _blockedInput;
        private InputListener _input;

        private float _previousTimeScale;
        private float _previousRunTimeScale;
        /// <summary>
        /// Prevents a second Open from overwriting the saved scales with 0. Example: the game runs
        /// at 1, the first Open saves 1 and sets 0, a reopen skips the save, and Close restores 1.
        /// </summary>
        private bool _frozeTime;

        private bool _previousInputEnabled;

        private void Awake() => Register();

        /// <summary>
        /// Keeps a single instance alive across scenes; any duplicate destroys itself.
        /// </summary>
        private void Register()
        {
            // Resolve can register an object that is still inactive, and its Awake then runs on
            // the first SetActive(true) in Open. Without this early return, that Awake would hide
            // the dialog in the same call that shows it.
            if (_instance == this)
            {
                return;
            }

            if (_instance)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;

            // DontDestroyOnLoad only applies to root objects. Passing false keeps the local
            // transform values.
            if (transform.parent)
            {
                transform.SetParent(null, false);
            }

            DontDestroyOnLoad(gameObject);

            // Stays hidden until a prompt is raised.
            gameObject.SetActive(false);
        }

        private static SystemPrompt Resolve()
        {
            if (_instance)
            {
                return _instance;
            }

            // Scene-loading event order is not guaranteed, so a prompt raised while the new scene
            // activates can arrive before this object's own Awake. Adopt it instead of bailing.
            SystemPrompt found = FindFirstObjectByType<SystemPrompt>(FindObjectsInactive.Include);

            // _instance is null at this point, so the found object always becomes the instance.
            if (found)
            {
                found.Register();
                return _instance;
            }

            Debug.LogError(
                "[SystemPrompt] No SystemPrompt found. Add the System Prompt prefab as a root object in the Main Menu scene.");

            return null;
        }

        /// <summary>
        /// One-button dialog without an option to back out.
        /// </summary>
        public static void Show(PromptText title, PromptText body, PromptAction option)
        {
            SystemPrompt prompt = Resolve();

            if (prompt)
            {
                // The default secondary is never displayed or wired, because hasSecondary is
                // false.
                prompt.Open(title, body, option, default, hasSecondary: false);
            }
        }

        public static void Show(PromptText title, PromptText body,
            PromptAction primary, PromptAction secondary)
        {
            SystemPrompt prompt = Resolve();

            if (prompt)
            {
                prompt.Open(title, body, primary, secondary, hasSecondary: true);
            }
        }

        /// <summary>
        /// Closes the prompt without invoking either action.
        /// </summary>
        public static void Hide()
        {
            if (_instance)
            {
                _instance.Close();
            }
        }

        private void Open(PromptText title, PromptText body,
            PromptAction primary, PromptAction secondary, bool hasSecondary)
        {
            // Raised again while still open.
            if (gameObject.activeSelf)
            {
                // Removes the handlers bound to the old actions before _primary and _secondary are
                // overwritten. Otherwise a later Disarm would unsubscribe from the new inputs
                // instead, and the next ArmNextFrame would not rearm.
                Disarm();
            }

            _primary = primary;
            _secondary = secondary;
            _hasSecondary = hasSecondary;

            ApplyText(in title, _titleLocalized, _titleText);
            ApplyText(in body, _bodyLocalized, _bodyText);

            _primaryView.Apply(in primary.Label, visible: true);
            _secondaryView.Apply(in secondary.Label, hasSecondary);

            // On a reopen both of these calls return early, so the values saved at the first Open
            // are kept.
            FreezeTime();
            BlockInput();

            // Clear the selection so a button of the screen underneath cannot react to the press.
            if (EventSystem.current)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            gameObject.SetActive(true);
            _openSound.Play(transform.position);

            ArmNextFrame().Forget();
        }

        // Waits a frame so the press that raised the prompt cannot also confirm it.
        private async UniTaskVoid ArmNextFrame()
        {
            // Stops when the object was destroyed during the wait, when an earlier Open in the
            // same frame already armed the dialog, or when the dialog was closed in the meantime.
            if (await UniTask.NextFrame(destroyCancellationToken).SuppressCancellationThrow()
                || _armed || !gameObject.activeSelf)
            {
                return;
            }

            // GetAction reads _input, so Disarm is only safe once this has run, which the _armed
            // check guarantees.
            _input = MMPersistentSingleton<InputListener>.Instance;
            GetAction(_primary.Input).performed += OnPrimary;

            if (_hasSecondary)
            {
                GetAction(_secondary.Input).performed += OnSecondary;
            }

            _armed = true;
        }

        private void Disarm()
        {
            if (!_armed)
            {
                return;
            }

            _armed = false;
            GetAction(_primary.Input).performed -= OnPrimary;

            if (_hasSecondary)
            {
                GetAction(_secondary.Input).performed -= OnSecondary;
            }
        }

        /// <summary>
        /// Any input other than Cancel maps to Submit.
        /// </summary>
        private InputAction GetAction(PromptInput input) => input == PromptInput.Cancel ? _input.Cancel : _input.Submit;

        private void OnPrimary(InputAction.CallbackContext _) => Invoke(_primary);

        private void OnSecondary(InputAction.CallbackContext _) => Invoke(_secondary);

        /// <summary>
        /// The callback is copied before Close, and Close runs before it is invoked. This lets the
        /// callback call Show and open a new prompt that this Close will not tear down.
        /// </summary>
        private void Invoke(PromptAction action)
        {
            System.Action callback = action.Callback;

            _confirmSound.Play(transform.position);

            Close();

            callback?.Invoke();
        }

        private void Close()
        {
            Disarm();

            RestoreTime();
            RestoreInput();

            gameObject.SetActive(false);
        }

        private static void ApplyText(in PromptText text, LocalizeStringEvent localized, TMP_Text label)
        {
            // Does nothing if either reference is missing. A null Raw becomes an empty label.
            if (!localized || !label)
            {
                return;
            }

            if (text.UseLocalized)
            {
                localized.enabled = true;
                localized.StringReference = text.Localized;
                localized.RefreshString();
            }
            else
            {
                // A disabled LocalizeStringEvent is what keeps RefreshString from stomping the raw text.
                localized.enabled = false;
                label.text = text.Raw ?? string.Empty;
            }
        }

        private void FreezeTime()
        {
            if (_frozeTime)
            {
                return;
            }

            // Both the engine scale and the game's RunTime scale are saved and zeroed, so both
            // stop while the prompt is up.
            _previousTimeScale = Time.timeScale;
            _previousRunTimeScale = RunTime.TimeScale;

            Time.timeScale = 0;
            RunTime.TimeScale = 0;

            _frozeTime = true;
        }

        private void RestoreTime()
        {
            if (!_frozeTime)
            {
                return;
            }

            Time.timeScale = _previousTimeScale;
            RunTime.TimeScale = _previousRunTimeScale;

            _frozeTime = false;
        }

        private void BlockInput()
        {
            if (_blockedInput)
            {
                return;
            }

            // When no InputListener exists, true is recorded, and RestoreInput then has nothing to
            // re-enable.
            _previousInputEnabled = !MMPersistentSingleton<InputListener>.HasInstance ||
                                    MMPersistentSingleton<InputListener>.Current.enabled;

            _blockedInput = true;

            if (MMPersistentSingleton<InputListener>.HasInstance)
            {
                MMPersistentSingleton<InputListener>.Current.enabled = false;
            }
        }

        private void RestoreInput()
        {
            if (!_blockedInput)
            {
                return;
            }

            // The flag is cleared even if the listener has since disappeared, so the next Open
            // records fresh state.
            _blockedInput = false;

            if (MMPersistentSingleton<InputListener>.HasInstance)
            {
                MMPersistentSingleton<InputListener>.Current.enabled = _previousInputEnabled;
            }
        }
    }
}
