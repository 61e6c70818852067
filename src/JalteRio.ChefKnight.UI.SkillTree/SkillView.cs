/*
 * Drives one node of a skill tree UI: it reads state from its SkillViewData (visible, buyable,
 * affordable, fully bought) and turns it into button interactability, icon and background sprites,
 * a cost badge, looping particles, node scale and a connection color that other code can read.
 * RefreshVisualState is the central redraw. It runs on enable, when View is assigned, on every
 * inventory change, and when the tree sets the unlock-animation or reveal-pending flags. Either
 * flag overrides the data and locks the node. Feedback methods play particles, a time-extended
 * white flash coroutine and, on a failed purchase, a LitMotion shake plus a cooldown-limited
 * sound.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Animation;
using MoreMountains.Tools;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI.SkillTree
{
    public class SkillView : UIBehaviour, IViewAble<SkillViewData>, ISelectHandler
    {
        [SerializeField] private Button _button;
        [SerializeField] private Image _icon;
        [SerializeField] private Image _iconBackground;
        [SerializeField] private Image _iconForground;
        [SerializeField] private Image _resourceIconForground;
        [SerializeField] private Sprite _affordableBackgroundSprite;
        [SerializeField] private Sprite _unAffordableBackgroundSprite;
        [SerializeField] private Sprite _fullyBoughtBackgroundSprite;

        [SerializeField] private GameObject _hidden;
        [SerializeField] private Graphic _hiddenOverlayGraphic;

        /// <summary>
        /// These colors feed both GetConnectionColor and the tint of the idle particles in
        /// UpdateLoopingParticles.
        /// </summary>
        [SerializeField] private Color _affordableConnectionColor = new Color(0.42f, 0.86f, 0.48f, 1f);
        [SerializeField] private Color _notAffordableConnectionColor = new Color(0.95f, 0.36f, 0.36f, 1f);
        [SerializeField] private Color _fullyBoughtConnectionColor = new Color(1f, 0.82f, 0.35f, 1f);
        [SerializeField] private Color _lockedConnectionColor = new Color(0.55f, 0.55f, 0.55f, 1f);
        /// <summary>
        /// Seconds of unscaled time that each QueueFlashOverlay call adds to the flash deadline.
        /// </summary>
        [SerializeField, Min(0f)] private float _revealFlashDuration = 0.1f;
        /// <summary>
        /// Multiplies the cached base scale of _scaleAbleParent for nodes whose skill has bigSkill
        /// set.
        /// </summary>
        [SerializeField, Min(1f)] private float _bigSkillScaleMultiplier = 1.5f;

        [SerializeField] private SkillViewData _skillView;
        [SerializeField] private Image _costResourceIcon;
        [SerializeField] private RectTransform _resourceIconParent;
        [SerializeField] private RectTransform _scaleAbleParent;
        [SerializeField] private RectTransform _motionParent;
        [SerializeField] private GameObject _flashingWhiteOverlay;
        [SerializeField] private ParticleSystem _idleSkillParticles;
        [SerializeField] private ParticleSystem _rareSkillParticles;
        [SerializeField] private ParticleSystem _skillRevealParticles;
        [SerializeField] private ParticleSystem _skillPurchaseParticles;
        [SerializeField] private ParticleSystem _bigOrRareSkillPurchaseParticles;
        [Header("Failed Purchase Feedback")]
        [SerializeField] private AudioClip _failedPurchaseAudioClip;
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup _failedPurchaseAudioGroup;
        /// <summary>
        /// Min and max may be entered in either order; PlayFailedPurchaseSound sorts them before
        /// picking a pitch.
        /// </summary>
        [SerializeField] private float _failedPurchaseMinPitch = 1f;
        [SerializeField] private float _failedPurchaseMaxPitch = 1f;
        [SerializeField, Range(0f, 1f)] private float _failedPurchaseVolume = 1f;
        [SerializeField, Min(0f)] private float _failedPurchaseSoundCooldown = 0.12f;
        [SerializeField, Min(0f)] private float _failedPurchaseShakeDuration = 0.2f;
        [SerializeField, Min(0f)] private float _failedPurchaseShakeDistance = 10f;
        /// <summary>
        /// Number of full sine cycles the shake completes over its duration.
        /// </summary>
        [SerializeField, Min(1f)] private int _failedPurchaseShakeOscillations = 3;
        [SerializeField] private Ease _failedPurchaseShakeEase;
        /// <summary>
        /// Drives both the connection color and whether looping particles play; Locked covers every
        /// state where the node cannot currently be bought.
        /// </summary>
        private enum ConnectionVisualState
        {
            Locked,
            Affordable,
            NotAffordable,
            FullyBought,
        }
        /// <summary>
        /// Set by the tree during an unlock animation; keeps the button non-interactable until
        /// cleared.
        /// </summary>
        private bool _unlockAnimationLocked;
        /// <summary>
        /// While true, the motion parent is deactivated, and the flash, badge, hidden overlay and
        /// particles are all suppressed.
        /// </summary>
        private bool _revealPendingHidden;
        private bool _hasCachedBaseScale;
        private bool _hasCachedMotionTargetState;
        private Vector3 _scaleAbleParentBaseScale = Vector3.one;
        private Vector3 _motionTargetBaseLocalPosition = Vector3.zero;
        private Vector3 _motionTargetBaseScale = Vector3.one;
        /// <summary>
        /// Unscaled time at which the white flash ends; QueueFlashOverlay pushes it forward and
        /// FlashOverlayRoutine polls it.
        /// </summary>
        private float _flashOverlayVisibleUntil;
        private float _motionTargetBaseRotationZ;
        /// <summary>
        /// Starts at negative infinity so the first failed purchase always passes the sound
        /// cooldown check.
        /// </summary>
        private float _lastFailedPurchaseSoundTime = float.NegativeInfinity;
        private Coroutine _flashOverlayRoutine;
        private MotionHandle _failedPurchaseShakeHandle;
        private SkillTree _skillTree;
        /// <summary>
        /// IsVisible and IsPreviewOnly split an active node by whether its parent node makes it
        /// buyable.
        /// </summary>
        public bool IsVisible => gameObject.activeInHierarchy && IsBuyable;
        public bool IsBuyable => Buyable(_skillView.skillNode.Parent);
        public bool IsPreviewOnly => gameObject.activeInHierarchy && !IsBuyable;
        public bool IsFullyBought => FullyBought();
        public bool IsRareSkill => _skillView.skillNode && _skillView.skillNode.Value.rareSkill;
        public bool IsBigSkill => _skillView.skillNode && _skillView.skillNode.Value.bigSkill;
        /// <summary>
        /// Looks the button up lazily, so this works even if it is queried before
        /// RefreshVisualState has run.
        /// </summary>
        public bool CanReceiveSelection
        {
            get
            {
                CacheButton();
                return gameObject.activeInHierarchy && _button && _button.IsInteractable();
            }
        }
        /// <summary>
        /// Falls back to this object's own transform when no separate motion parent is assigned.
        /// </summary>
        public Transform MotionTarget => _motionParent ? _motionParent : transform;
        /// <summary>
        /// ConnectionColor reports Locked during an unlock animation; UnlockedConnectionColor
        /// ignores that flag and gives the color the node will settle on.
        /// </summary>
        public Color ConnectionColor => GetConnectionColor(includeAnimationLock: true);
        public Color UnlockedConnectionColor => GetConnectionColor(includeAnimationLock: false);
        public Color LockedConnectionColor => _lockedConnectionColor;
        public Graphic HiddenOverlayGraphic
        {
            get
            {
                // Lazily fetched from the _hidden object and kept once found.
                if (!_hiddenOverlayGraphic && _hidden)
                    _hiddenOverlayGraphic = _hidden.GetComponent<Graphic>();
                return _hiddenOverlayGraphic;
            }
        }

        /// <summary>
        /// Base scale and motion state are captured here, before ApplySkillSize or any motion
        /// changes them, so later resets and size multipliers start from the authored values.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            CacheSkillTree();
            CacheBaseScale();
            CacheMotionTargetState();
        }

        protected override void OnEnable()
        {
            CacheSkillTree();
            // PlayerInventory.Instance must exist when this enables; the matching unsubscribe in
            // OnDisable stops disabled views from being redrawn.
            PlayerInventory.Instance.InventoryChanged += RefreshCanAfford;
            RefreshVisualState();
        }

        protected override void OnDisable()
        {
            PlayerInventory.Instance.InventoryChanged -= RefreshCanAfford;
            // Clearing every transient flag and effect here means a re-enabled view starts from
            // its plain data-driven state.
            _unlockAnimationLocked = false;
            _revealPendingHidden = false;
            _failedPurchaseShakeHandle.TryCancel();
            StopLoopingParticles();
            _flashOverlayVisibleUntil = 0f;
            // SetRevealPending may have deactivated the motion parent; turn it back on so the next
            // enable shows the node.
            if (_motionParent)
                _motionParent.gameObject.SetActive(true);
            ResetMotionTargetPresentation();
            SetFlashOverlay(false);
            if (_flashOverlayRoutine != null)
            {
                StopCoroutine(_flashOverlayRoutine);
                _flashOverlayRoutine = null;
            }
        }

        public SkillViewData View
        {
            get => _skillView;
            // Visibility is judged from the node's parent and grandparent. A hidden node is
            // deactivated and skips the icon and size update; activating it triggers OnEnable, and
            // the explicit refresh below runs again once the icon is set.
            set
            {
                _skillView = value;
                var parent = value.skillNode.Parent;
                var grandparent = parent.Parent;
                var visible = Visible(grandparent, parent);

                gameObject.SetActive(visible);
                if (!visible)
                    return;

                _icon.sprite = _skillView.GetIcon();
                ApplySkillSize();
                RefreshVisualState();
            }
        }

        /// <summary>
        /// Does nothing while the tree locks purchase input. A successful purchase returns quietly;
        /// a failure only gives feedback when ShouldPlayFailedPurchaseFeedback allows it.
        /// </summary>
        public void TryPurchase()
        {
            if (_skillTree && _skillTree.PurchaseInputLocked)
                return;

            if (_skillView.TryPurchase())
                return;

            if (ShouldPlayFailedPurchaseFeedback())
                PlayFailedPurchaseFeedback();
        }

        /// <summary>
        /// Lets the owning tree remember the last selected node; skipped when no SkillTree ancestor
        /// was found.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            if (_skillTree)
                _skillTree.RememberSelectedSkill(this);
        }

        public void SetUnlockAnimationLocked(bool locked)
        {
            _unlockAnimationLocked = locked;
            RefreshVisualState();
        }

        /// <summary>
        /// Hiding deactivates the motion parent, ends any flash early and stops looping particles.
        /// Unhiding reapplies the skill size, and either path redraws the node.
        /// </summary>
        public void SetRevealPending(bool hidden)
        {
            _revealPendingHidden = hidden;
            if (_motionParent)
                _motionParent.gameObject.SetActive(!hidden);

            if (hidden)
            {
                _flashOverlayVisibleUntil = 0f;
                if (_flashOverlayRoutine != null)
                {
                    StopCoroutine(_flashOverlayRoutine);
                    _flashOverlayRoutine = null;
                }
                SetFlashOverlay(false);
                StopLoopingParticles();
            }
            else
            {
                ApplySkillSize();
            }

            RefreshVisualState();
        }

        /// <summary>
        /// Caches the base state first, so the values set here are never captured as the base. Only
        /// x and y scale and z rotation change; z scale and other rotations keep their current
        /// values.
        /// </summary>
        public void PrepareMotionTarget(Vector2 scale, float rotationZ)
        {
            CacheMotionTargetState();
            Transform target = MotionTarget;
            if (!target)
                return;

            Vector3 localScale = target.localScale;
            localScale.x = scale.x;
            localScale.y = scale.y;
            target.localScale = localScale;

            Vector3 localEuler = target.localEulerAngles;
            localEuler.z = rotationZ;
            target.localEulerAngles = localEuler;
        }

        /// <summary>
        /// Restores the cached base position, scale and z rotation, undoing PrepareMotionTarget and
        /// any leftover shake offset.
        /// </summary>
        public void ResetMotionTargetPresentation()
        {
            CacheMotionTargetState();
            Transform target = MotionTarget;
            if (!target)
                return;

            target.localPosition = _motionTargetBaseLocalPosition;
            target.localScale = _motionTargetBaseScale;

            Vector3 localEuler = target.localEulerAngles;
            localEuler.z = _motionTargetBaseRotationZ;
            target.localEulerAngles = localEuler;
        }

        public void PlayRevealFeedback()
        {
            if (_skillRevealParticles)
            {
                // Stopping before playing restarts the burst even if a previous reveal is still
                // emitting.
                _skillRevealParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _skillRevealParticles.Play(true);
            }

            MMSingleton<RisingInteractionSoundManager>.Instance.PlaySound(RisingInteractionSoundManager.SoundType.SkillAppeared);
            PlayWhiteFlashFeedback();
        }

        /// <summary>
        /// Big and rare skills add a second burst on top of the normal purchase particles.
        /// </summary>
        public void PlayPurchaseFeedback()
        {
            PlayOneShotParticle(_skillPurchaseParticles);
            if (IsBigSkill || IsRareSkill)
                PlayOneShotParticle(_bigOrRareSkillPurchaseParticles);
            PlayWhiteFlashFeedback();
        }

        public void PlayWhiteFlashFeedback()
        {
            QueueFlashOverlay();
        }

        /// <summary>
        /// Feedback only fits a shown, buyable, not yet fully bought node that is blocked purely by
        /// cost; a purchase refused during an animation or pending reveal stays silent.
        /// </summary>
        private bool ShouldPlayFailedPurchaseFeedback()
        {
            return isActiveAndEnabled
                && gameObject.activeInHierarchy
                && IsBuyable
                && !IsFullyBought
                && !Affordable()
                && !_unlockAnimationLocked
                && !_revealPendingHidden;
        }

        private void PlayFailedPurchaseFeedback()
        {
            PlayFailedPurchaseShake().Forget();
            PlayFailedPurchaseSound();
        }

        /// <summary>
        /// Shakes the motion target sideways with a sine wave that decays linearly to zero. With 3
        /// oscillations and distance 10, an eased progress of 0.25 gives sin(1.5π) × 0.75 × 10 =
        /// −7.5 units; at progress 1 the offset is 0.
        /// </summary>
        private async UniTaskVoid PlayFailedPurchaseShake()
        {
            Transform target = MotionTarget;
            if (!target || _failedPurchaseShakeDuration <= 0f || _failedPurchaseShakeDistance <= 0f)
                return;

            CacheMotionTargetState();
            // Cancelling the previous shake and snapping back to the base keeps repeated failures
            // from stacking offsets.
            _failedPurchaseShakeHandle.TryCancel();
            target.localPosition = _motionTargetBaseLocalPosition;

            _failedPurchaseShakeHandle = LMotion
                .Create(0f, 1f, _failedPurchaseShakeDuration)
                .WithScheduler(MotionScheduler.UpdateRealtime)
                .WithEase(_failedPurchaseShakeEase)
                .Bind(progress =>
                {
                    // The target can be destroyed while the motion is still running.
                    if (!target)
                        return;

                    float remainingProgress = 1f - progress;
                    float offsetX = Mathf.Sin(progress * Mathf.PI * 2f * _failedPurchaseShakeOscillations) * remainingProgress * _failedPurchaseShakeDistance;
                    target.localPosition = _motionTargetBaseLocalPosition + new Vector3(offsetX, 0f, 0f);
                });

            try
            {
                // Destroying this component cancels the await. The resulting
                // OperationCanceledException is swallowed, and the final position reset is skipped
                // in that case.
                await _failedPurchaseShakeHandle.ToUniTask(destroyCancellationToken);
                if (target)
                    target.localPosition = _motionTargetBaseLocalPosition;
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void PlayFailedPurchaseSound()
        {
            // Rate-limited in unscaled time: with a 0.12 s cooldown, a sound at 5.00 blocks
            // another at 5.08 but allows one at 5.12.
            if (!_failedPurchaseAudioClip || Time.unscaledTime - _lastFailedPurchaseSoundTime < _failedPurchaseSoundCooldown)
                return;

            _lastFailedPurchaseSoundTime = Time.unscaledTime;
            float minPitch = Mathf.Min(_failedPurchaseMinPitch, _failedPurchaseMaxPitch);
            float maxPitch = Mathf.Max(_failedPurchaseMinPitch, _failedPurchaseMaxPitch);
            // Random.Range with floats includes both ends, so equal min and max give that exact
            // pitch.
            float pitch = UnityEngine.Random.Range(minPitch, maxPitch);

            // Only the clip, the Sfx track, this transform's position, the configured volume, the
            // mixer group and the chosen pitch come from this component; every other argument is
            // fixed.
            MMSoundManagerSoundPlayEvent.Trigger(
                _failedPurchaseAudioClip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                transform.position,
                false,
                _failedPurchaseVolume,
                0,
                false,
                0f,
                1f,
                null,
                false,
                null,
                _failedPurchaseAudioGroup,
                pitch,
                0f,
                0f,
                false,
                false,
                false,
                false,
                false,
                false,
                128,
                1f,
                1f,
                0,
                AudioRolloffMode.Logarithmic,
                1f,
                500f,
                null);
        }

        private void RefreshCanAfford()
        {
            // Fully bought takes priority over affordability when choosing the background sprite.
            _iconBackground.sprite = FullyBought()
                ? _fullyBoughtBackgroundSprite
                : Affordable() ? _affordableBackgroundSprite : _unAffordableBackgroundSprite;
        }

        /// <summary>
        /// Matches the InventoryChanged signature; the item and amount are ignored and the whole
        /// node is redrawn.
        /// </summary>
        private void RefreshCanAfford(ItemUnion _, ulong __)
        {
            RefreshVisualState();
        }

        private void RefreshVisualState()
        {
            // Skips inactive views and views with no skill node; OnEnable and the View setter call
            // this again once those conditions hold.
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy || !_skillView.skillNode)
                return;

            bool interactable = IsBuyable && !_unlockAnimationLocked && !_revealPendingHidden;
            // The sprite is tested as a Unity object, so a missing or destroyed icon counts as
            // false.
            bool hasIcon = _skillView.GetIcon();
            SetInteractable(interactable);
            if (_hidden)
                _hidden.SetActive(!interactable && !_revealPendingHidden);
            if (_icon)
                _icon.gameObject.SetActive(interactable && hasIcon && !_revealPendingHidden);
            RefreshCanAfford();
            UpdateCostBadge();
            if (_iconForground)
                _iconForground.enabled = !FullyBought() && interactable;
            ApplySkillSize();
            UpdateLoopingParticles();
        }

        private void UpdateCostBadge()
        {
            if (!_resourceIconParent || !_skillView.skillNode)
                return;

            // The badge always reflects the resource of the first level's cost, whichever level
            // the node has reached.
            JalteRio.ChefKnight.Economy.Resource currentResource = _skillView.skillNode.Value.costPerLevel[0].obj;
            if (!_revealPendingHidden && ShouldShowSpecialCurrencyBadge(currentResource))
            {
                _resourceIconParent.gameObject.SetActive(true);
                _costResourceIcon.sprite = currentResource.Icon;
            }
            else
            {
                _resourceIconParent.gameObject.SetActive(false);
            }
        }

        private void UpdateLoopingParticles()
        {
            // Looping particles need a node that is revealed, unlocked (counting the animation
            // lock) and not fully bought.
            bool shouldPlayParticles = !_revealPendingHidden
                && !GetConnectionState(includeAnimationLock: true).Equals(ConnectionVisualState.Locked)
                && !FullyBought();

            if (!shouldPlayParticles)
            {
                StopLoopingParticles();
                return;
            }

            // Idle particles are tinted with the same affordable or not-affordable color as the
            // connection.
            Color particleColor = Affordable() ? _affordableConnectionColor : _notAffordableConnectionColor;
            ApplyParticleColor(_idleSkillParticles, particleColor);
            PlayLoopingParticle(_idleSkillParticles);
            if (IsRareSkill)
                PlayLoopingParticle(_rareSkillParticles);
            else
                StopLoopingParticle(_rareSkillParticles);
        }

        private void StopLoopingParticles()
        {
            StopLoopingParticle(_idleSkillParticles);
            StopLoopingParticle(_rareSkillParticles);
        }

        /// <summary>
        /// Multiplies the cached base scale instead of the current one, so repeated calls never
        /// compound: base 1 with multiplier 1.5 stays 1.5 however often this runs.
        /// </summary>
        private void ApplySkillSize()
        {
            CacheBaseScale();
            if (!_scaleAbleParent)
                return;

            float scaleMultiplier = _skillView.skillNode && _skillView.skillNode.Value.bigSkill
                ? _bigSkillScaleMultiplier
                : 1f;

            _scaleAbleParent.localScale = _scaleAbleParentBaseScale * scaleMultiplier;
        }

        private void CacheBaseScale()
        {
            // Captured once; later calls keep the first recorded scale even if the transform has
            // since been resized.
            if (_hasCachedBaseScale || !_scaleAbleParent)
                return;

            _scaleAbleParentBaseScale = _scaleAbleParent.localScale;
            _hasCachedBaseScale = true;
        }

        private void CacheMotionTargetState()
        {
            // Recorded once, so every reset returns to the state first seen, before any
            // preparation or shake.
            if (_hasCachedMotionTargetState || !MotionTarget)
                return;

            _motionTargetBaseLocalPosition = MotionTarget.localPosition;
            _motionTargetBaseScale = MotionTarget.localScale;
            _motionTargetBaseRotationZ = MotionTarget.localEulerAngles.z;
            _hasCachedMotionTargetState = true;
        }

        private IEnumerator FlashOverlayRoutine()
        {
            SetFlashOverlay(true);

            // Polls each frame until the deadline passes or a reveal hides the node; the deadline
            // may move while this waits.
            while (!_revealPendingHidden && Time.unscaledTime < _flashOverlayVisibleUntil)
                yield return null;

            SetFlashOverlay(false);
            // Clearing the handle lets the next QueueFlashOverlay start a fresh routine.
            _flashOverlayRoutine = null;
        }

        private void QueueFlashOverlay()
        {
            // Back-to-back flashes extend the deadline instead of restarting it: at time 10.0 with
            // a pending deadline of 10.05 and duration 0.1, the new deadline is 10.15; with an
            // expired deadline of 9.0 it becomes 10.1.
            _flashOverlayVisibleUntil = Mathf.Max(Time.unscaledTime, _flashOverlayVisibleUntil) + _revealFlashDuration;

            if (_flashOverlayRoutine == null)
                _flashOverlayRoutine = StartCoroutine(FlashOverlayRoutine());
            else
                SetFlashOverlay(true);
        }

        private void SetFlashOverlay(bool visible)
        {
            if (_flashingWhiteOverlay)
                _flashingWhiteOverlay.SetActive(visible && !_revealPendingHidden);
        }

        private Color GetConnectionColor(bool includeAnimationLock)
        {
            return GetConnectionState(includeAnimationLock) switch
            {
                ConnectionVisualState.FullyBought => _fullyBoughtConnectionColor,
                ConnectionVisualState.Affordable => _affordableConnectionColor,
                ConnectionVisualState.NotAffordable => _notAffordableConnectionColor,
                _ => _lockedConnectionColor,
            };
        }

        private ConnectionVisualState GetConnectionState(bool includeAnimationLock)
        {
            // The order of checks sets priority: a pending reveal, then the animation lock (when
            // counted), then not buyable all give Locked, and only after those do fully bought and
            // affordability matter.
            if (_revealPendingHidden)
                return ConnectionVisualState.Locked;

            if (includeAnimationLock && _unlockAnimationLocked)
                return ConnectionVisualState.Locked;

            if (!IsBuyable)
                return ConnectionVisualState.Locked;

            if (FullyBought())
                return ConnectionVisualState.FullyBought;

            return Affordable() ? ConnectionVisualState.Affordable : ConnectionVisualState.NotAffordable;
        }

        private bool ShouldShowSpecialCurrencyBadge(JalteRio.ChefKnight.Economy.Resource resource)
        {
            // Gold costs get no badge, and fully bought nodes show none either.
            return !FullyBought() && resource.Type != JalteRio.ChefKnight.Economy.ResourceType.Gold;
        }

        /// <summary>
        /// Changes only the alpha of the overlay graphic and keeps its RGB; does nothing when no
        /// _hidden object is assigned.
        /// </summary>
        public void SetHiddenOverlayState(bool visible, float alpha = 1f)
        {
            if (!_hidden)
                return;

            _hidden.SetActive(visible);
            Graphic graphic = HiddenOverlayGraphic;
            if (!graphic)
                return;

            Color color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }

        private void SetInteractable(bool interactable)
        {
            CacheButton();
            if (!_button)
                return;

            _button.interactable = interactable;

            // Clearing the selection stops keyboard or controller focus from staying on a button
            // that can no longer be pressed.
            if (!interactable && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        private void CacheButton()
        {
            if (!_button)
                _button = GetComponent<Button>();
        }

        private void CacheSkillTree()
        {
            // Searches ancestors; stays null when the view is not under a SkillTree, which turns
            // off the input lock and selection memory.
            if (!_skillTree)
                _skillTree = GetComponentInParent<SkillTree>();
        }

        private static void PlayLoopingParticle(ParticleSystem particleSystem)
        {
            if (!particleSystem)
                return;

            // Emission is switched back on because StopLoopingParticle turns it off; Play is
            // skipped when already playing so each refresh does not restart the effect.
            ParticleSystem.EmissionModule emission = particleSystem.emission;
            emission.enabled = true;
            if (!particleSystem.isPlaying)
                particleSystem.Play(true);
        }

        private static void PlayOneShotParticle(ParticleSystem particleSystem)
        {
            if (!particleSystem)
                return;

            // Stop then Play restarts the burst; StopEmitting lets particles already spawned
            // finish on their own.
            particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            particleSystem.Play(true);
        }

        private static void StopLoopingParticle(ParticleSystem particleSystem)
        {
            if (!particleSystem)
                return;

            // Disabling emission as well as stopping keeps the system from emitting again until
            // PlayLoopingParticle re-enables it.
            ParticleSystem.EmissionModule emission = particleSystem.emission;
            emission.enabled = false;
            if (particleSystem.isPlaying)
                particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private static void ApplyParticleColor(ParticleSystem particleSystem, Color color)
        {
            if (!particleSystem)
                return;

            ParticleSystem.MainModule main = particleSystem.main;
            // startColor affects only newly emitted particles, so live ones keep their old tint.
            main.startColor = color;
        }

        /// <summary>
        /// These four helpers pass straight through to SkillViewData, which holds the actual
        /// visibility, buy and cost rules.
        /// </summary>
        bool Visible(Tree<Skill>.NodeHandle grandparent, Tree<Skill>.NodeHandle parent)
        {
            return _skillView.Visible(grandparent, parent);
        }

        bool Buyable(Tree<Skill>.NodeHandle parent)
        {
            return _skillView.Buyable(parent);
        }

        bool Affordable()
        {
            return _skillView.Affordable();
        }

        bool FullyBought()
        {
            return _skillView.FullyBought();
        }
    }
}
