/*
 * Runs a press-and-hold interaction for the player at a trigger. Overlap with the player's
 * collider pairs it, and an interact press while paired starts an interaction. While it lasts,
 * Update fires tick events spaced by the cooldown; release or leaving range ends it. Start wires
 * the InputListener events and pairs at once if the colliders already touch. In toggle mode
 * release is not listened to and ticks never fire. The static CurrentInteractions counts
 * interactions in progress across all instances.
 */
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;

using static Unity.Mathematics.math;

namespace JalteRio.ChefKnight
{
    public class InteractionModule : MonoBehaviour
    {
        /// <summary>
        /// Floor for the multiplier, so the cooldown never divides by zero or a negative. A
        /// multiplier of 0 becomes 0.0001, making the cooldown 10000 times the base.
        /// </summary>
        private const float MIN_INTERACTION_COOLDOWN_MULTIPLIER = 0.0001f;

        [SerializeField, Tooltip("Usually multiplied by the various interactable stations")]
        private float _baseInteractionCooldown;
        [field: Header("Configuration"), SerializeField] public bool InteractionEnabled { get; set; } = true;
        [SerializeField] private bool _isToggle;
        [SerializeField] private bool _allowMultipleTicksPerFrame;
        /// <summary>
        /// Cap on catch-up ticks in one frame, used only when _allowMultipleTicksPerFrame is set.
        /// </summary>
        [SerializeField, Min(1)] private int _maxInteractionTicksPerFrame = 16;
        private float _interactionCooldownMultiplier = 1f;

        [Header("Visuals")]
        [SerializeField] private Image _interactionIndicator;
        [SerializeField] GameObject _optionalInteractionPanel;

        [SerializeField] MMF_Player OnInteractionStartedFeedback;
        [SerializeField] MMF_Player OnInteractionTickFeedback;
        [SerializeField] MMF_Player OnInteractionEndFeedback;

        public UnityEvent OnPlayerEnterRange;
        public event UnityAction OnPlayerAboutToEnterRange;
        public UnityEvent OnPlayerExitRange;
        public UnityEvent OnInteractStarted;
        public UnityEvent OnInteractTick;
        public UnityEvent OnInteractEnd;
        public event UnityAction OnInteractionBlocked;

        private bool _isInteracting;

        /// <summary>
        /// Time.time of the start or of the last tick. Multi-tick mode advances it by whole
        /// cooldowns, so leftover time carries into the next frame.
        /// </summary>
        private float _lastInteractionTime;

        // Accessors
        public float BaseInteractionCooldown => _baseInteractionCooldown;

        /// <summary>
        /// A base of zero or less means no cooldown. Otherwise the base is divided by the
        /// multiplier, e.g. base 0.5 with multiplier 2 gives 0.25 s between ticks.
        /// </summary>
        public float InteractionCooldown =>
            _baseInteractionCooldown <= 0 ?
                0 :
                _baseInteractionCooldown / max(_interactionCooldownMultiplier, MIN_INTERACTION_COOLDOWN_MULTIPLIER);

        private bool OnCooldown => Time.time - _lastInteractionTime < InteractionCooldown;

        public bool IsPaired { get; private set; }
        public bool PairingEnabled { get; set; } = true;

        private InputListener    _inputListener;
        private Collider2D       _playerCollider;
        private Collider2D       _interactionCollider;
        private InputIconSwitcher _inputIconSwitcher;


    
        /// <summary>
        /// Shared by all instances. It is raised in InteractionStarted and lowered in
        /// InteractCanceled or OnDestroy, so each start is matched by one decrement.
        /// </summary>
        public static int CurrentInteractions = 0;

        // Start is called once before the first execution of Update after the MonoBehaviour is created
        void Start()
        {
            _interactionCollider = GetComponent<Collider2D>();
            _inputListener       = InputListener.Instance;
            _playerCollider      = GameManager.Instance.PlayerKitchenController.GetComponent<Collider2D>();
            _inputIconSwitcher   = _interactionIndicator.GetComponent<InputIconSwitcher>();

            // Set the sprite to a nonpressed sprite as a base
            if (_inputIconSwitcher)
            {
                _inputIconSwitcher.gameObject.SetActive(false);
                _inputIconSwitcher.SetSprite(true);
            }

            if (_optionalInteractionPanel)
            {
                _optionalInteractionPanel.gameObject.SetActive(false);
            }

            if (_inputListener)
            {
                _inputListener.InteractStarted += InteractionStarted;
                // Without the release handler, a toggle interaction stays active until the player
                // leaves range or InteractCanceled is called directly.
                if (!_isToggle)
                {
                    _inputListener.InteractCanceled += InteractCanceled;
                }
            }

            // Covers a player already touching the trigger when Start runs.
            if (PairingEnabled)
            {
                TryPairIfPlayerInRange();
            }
        }

        private void OnDestroy()
        {
            // Keeps the shared counter balanced when the object is destroyed mid-interaction.
            if (_isInteracting) CurrentInteractions--;
            if (_inputListener)
            {
                _inputListener.InteractStarted -= InteractionStarted;
                if (!_isToggle)
                {
                    _inputListener.InteractCanceled -= InteractCanceled;
                }
            }
        }

        // Update is called once per frame
        void Update()
        {

            if (gameObject.activeInHierarchy && IsPaired && _inputIconSwitcher)
            {
                _inputIconSwitcher.SetSprite(InteractionEnabled, _isInteracting);
            }

            if (!CanProcessInteractionTick()) return;

            // Single-tick mode resets the timer to now, so it fires at most one tick per frame and
            // leftover time is lost. A 0.02 s cooldown at 30 fps ticks about 30 times a second,
            // not 50.
            if (!_allowMultipleTicksPerFrame)
            {
                if (!OnCooldown) InteractionTick();
                return;
            }

            InteractionTicks();

        }
        
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (other != _playerCollider) return;

            // Raised before the pairing check, so listeners hear of the player even while pairing
            // is disabled.
            OnPlayerAboutToEnterRange?.Invoke();
            if (!PairingEnabled) return;

            PairPlayer();
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (other != _playerCollider) return;
            
            UnpairPlayer(true);
        }

        private void InteractionStarted()
        {
            if (!gameObject.activeInHierarchy || !IsPaired || PauseMenu.Instance.IsOpen) return;

            // When paired but disabled, this plays the blocked feedback and raises
            // OnInteractionBlocked instead of starting.
            if (!InteractionEnabled)
            {
                if (_inputIconSwitcher)
                {
                    _inputIconSwitcher.PlayBlockedFeedback();
                }
                OnInteractionBlocked?.Invoke();
                return;
            }

            // currently doing something or the interaction is on cooldown.
            if (_isInteracting || OnCooldown) return;

            _isInteracting = true;
            CurrentInteractions++;
            OnInteractStarted?.Invoke();
            if (OnInteractionStartedFeedback)
            {
                OnInteractionStartedFeedback.PlayFeedbacks();
            }
            // Stamping the start time makes the first tick come one full cooldown after the press.
            _lastInteractionTime = Time.time;
        }

        private void InteractionTick()
        {
            TriggerInteractionTick();
            _lastInteractionTime = Time.time;
        }

        private void InteractionTicks()
        {
            // Catch-up loop: with cooldown 0.1, last tick 1.0 and Time.time 1.35, it ticks three
            // times and leaves _lastInteractionTime at 1.3. The cap bounds a long frame, leaving
            // the remaining ticks for later frames.
            var cooldown = InteractionCooldown;
            // With zero cooldown the elapsed check would always pass, so this fires exactly one
            // tick per frame instead.
            if (cooldown <= 0f)
            {
                InteractionTick();
                return;
            }

            var maxTicksThisFrame = max(1, _maxInteractionTicksPerFrame);
            // CanProcessInteractionTick is rechecked on each pass because tick listeners may
            // disable, cancel or unpair the interaction.
            for (var ticksProcessed = 0; CanProcessInteractionTick() && Time.time - _lastInteractionTime >= cooldown && ticksProcessed < maxTicksThisFrame; ticksProcessed++)
            {
                TriggerInteractionTick();
                _lastInteractionTime += cooldown;
            }
        }

        private bool CanProcessInteractionTick()
        {
            return gameObject.activeInHierarchy
                   && InteractionEnabled
                   && IsPaired
                   && _isInteracting
                   && !_isToggle;
        }

        private void TriggerInteractionTick()
        {
            OnInteractTick?.Invoke();
            if (OnInteractionTickFeedback)
            {
                OnInteractionTickFeedback.PlayFeedbacks();
            }
        }

        public void InteractCanceled()
        {
            // No-op unless paired and interacting, so repeated calls cannot drive the counter
            // below its matching start.
            if (!IsPaired || !_isInteracting) return;

            _isInteracting = false;
            CurrentInteractions--;
            OnInteractEnd?.Invoke();
            if (OnInteractionEndFeedback)
            {
                OnInteractionEndFeedback.PlayFeedbacks();
            }
        }

        public void SetInteractionCooldownMultiplier(float newCooldownMultiplier)
        {
            // The floor is applied here and again in InteractionCooldown.
            _interactionCooldownMultiplier = max(newCooldownMultiplier, MIN_INTERACTION_COOLDOWN_MULTIPLIER);
        }

        public void SetPairingEnabled(bool pairingEnabled)
        {
            PairingEnabled = pairingEnabled;

            // Disabling unpairs without raising OnPlayerExitRange; enabling pairs only if the
            // colliders already touch.
            if (!pairingEnabled)
            {
                UnpairPlayer(false);
                return;
            }

            TryPairIfPlayerInRange();
        }

        private void TryPairIfPlayerInRange()
        {
    
            if (!gameObject.activeInHierarchy
                || !PairingEnabled
                || !_interactionCollider
                || !_playerCollider
                || !_interactionCollider.IsTouching(_playerCollider))
            {
                return;
            }

            PairPlayer();
        }

        private void PairPlayer()
        {
            // Indicators are shown on every call, but the IsPaired guard keeps OnPlayerEnterRange
            // from firing twice.
            if (_interactionIndicator) _interactionIndicator.gameObject.SetActive(true);
            if (_optionalInteractionPanel) _optionalInteractionPanel.gameObject.SetActive(true);

            if (IsPaired) return;

            IsPaired = true;
            OnPlayerEnterRange?.Invoke();
        }

        private void UnpairPlayer(bool notifyExit)
        {
            if (_interactionIndicator) _interactionIndicator.gameObject.SetActive(false);
            if (_optionalInteractionPanel) _optionalInteractionPanel.gameObject.SetActive(false);

            // InteractCanceled returns early once unpaired, so it must run before IsPaired is
            // cleared. wasPaired limits the exit event to a player who was actually paired.
            var wasPaired = IsPaired;
            InteractCanceled();
            IsPaired = false;

            if (notifyExit && wasPaired)
            {
                OnPlayerExitRange?.Invoke();
            }
        }
    }
}
