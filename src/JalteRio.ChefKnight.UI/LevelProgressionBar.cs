/*
 * Fills a resource bar with the run's kill-score progress toward the current requirement and
 * drives a room icon beside it. It listens to RunManager's static events. Kill-score updates
 * animate the fill, and room starts reset the fill to zero and pick the normal or final-room icon.
 * Door opening or boss death starts a looping scale pulse on the icon, which entering the door or
 * ending the run stops. Disabling unsubscribes everything and resets the pulse.
 */
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    public class LevelProgressionBar : ResourceBar
    {
        /// <summary>
        /// Fraction of required kills reached; e.g. 15 kills against a requirement of 60 gives
        /// 0.25.
        /// </summary>
        protected override float CurrentResourcePercentage => ((float)MMSingleton<RunManager>.Instance.currentKillScore) / MMSingleton<RunManager>.Instance.killScoreRequirementAfterPlayerBonus;

        [SerializeField]
        private Image _roomIconImage;
        [SerializeField]
        private Sprite _normalRoomIconSprite;
        [SerializeField]
        private Sprite _finalRoomIconSprite;
        /// <summary>
        /// Peak scale factor of the pulse, relative to the icon's resting scale.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float _openDoorIconPulseScale = 1.15f;
        /// <summary>
        /// Seconds to grow or shrink once; a full grow-and-shrink cycle takes twice this.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float _openDoorIconPulseHalfCycleDuration = 0.45f;

        private RectTransform _roomIconTransform;
        /// <summary>
        /// Resting scale captured from the icon, restored whenever the pulse stops.
        /// </summary>
        private Vector3 _roomIconDefaultScale = Vector3.one;
        private MotionHandle _roomIconPulseHandle;

        protected override void Start()
        {
            base.Start();
            CacheIconTransform();
            CacheDefaultIconSprite();
            UpdateRoomIcon();
        }

        /// <summary>
        /// OnEnable can run before Start, so a door event may arrive before the icon transform is
        /// cached; StartOpenDoorIconPulse caches it itself in that case.
        /// </summary>
        protected void OnEnable()
        {
            RunManager.OnKillScoreUpdated += UpdateSliderAnimated;
            RunManager.OnRunStarted += OnRoomStarted;
            RunManager.DuringLevelTransition += OnRoomStarted;
            RunManager.OnDoorOpened += StartOpenDoorIconPulse;
            RunManager.BossDeath += StartOpenDoorIconPulse;
            RunManager.OnPlayerEnteredDoor += StopOpenDoorIconPulse;
            RunManager.OnRunEnded += StopOpenDoorIconPulse;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            RunManager.OnKillScoreUpdated -= UpdateSliderAnimated;
            RunManager.OnRunStarted -= OnRoomStarted;
            RunManager.DuringLevelTransition -= OnRoomStarted;
            RunManager.OnDoorOpened -= StartOpenDoorIconPulse;
            RunManager.BossDeath -= StartOpenDoorIconPulse;
            RunManager.OnPlayerEnteredDoor -= StopOpenDoorIconPulse;
            RunManager.OnRunEnded -= StopOpenDoorIconPulse;
            StopOpenDoorIconPulse();
        }

        private void OnRoomStarted()
        {
            StopOpenDoorIconPulse();
            UpdateSlider(0f);
            UpdateRoomIcon();
        }

        /// <summary>
        /// The reported score is ignored and the fill is recomputed from RunManager, so the
        /// division also uses the current requirement.
        /// </summary>
        protected void UpdateSliderAnimated(uint ignoredKillScore)
        {
            UpdateSliderAnimated(CurrentResourcePercentage);
        }

        
        /// <summary>
        /// Falls back to the sprite already on the Image when no normal-room sprite is assigned, so
        /// UpdateRoomIcon has a sprite to restore after a final room.
        /// </summary>
        private void CacheDefaultIconSprite()
        {
            if (!_normalRoomIconSprite && _roomIconImage)
            {
                _normalRoomIconSprite = _roomIconImage.sprite;
            }
        }

        private void CacheIconTransform()
        {
            if (!_roomIconImage)
            {
                return;
            }

            _roomIconTransform = _roomIconImage.rectTransform;
            _roomIconDefaultScale = _roomIconTransform.localScale;
        }

        private void UpdateRoomIcon()
        {
            if (!_roomIconImage)
            {
                return;
            }

            // The final-room sprite is used only when it is assigned; if the chosen sprite is
            // missing, the Image is left unchanged.
            Sprite selectedSprite = IsFinalRoom() && _finalRoomIconSprite
                ? _finalRoomIconSprite
                : _normalRoomIconSprite;

            if (selectedSprite)
            {
                _roomIconImage.sprite = selectedSprite;
            }
        }

        private void StartOpenDoorIconPulse()
        {
            if (!_roomIconTransform)
            {
                CacheIconTransform();
            }

            if (!_roomIconTransform)
            {
                return;
            }

            // Cancel any running pulse and restore the resting scale, so a repeated trigger starts
            // from the base size rather than mid-pulse.
            _roomIconPulseHandle.TryCancel();
            _roomIconTransform.localScale = _roomIconDefaultScale;

            // Loops forever as a yoyo between rest and peak (with the defaults, 1 to 1.15 and back
            // every 0.9 s), on the realtime scheduler so a zero timeScale does not stop it.
            _roomIconPulseHandle = LMotion.Create(_roomIconDefaultScale, _roomIconDefaultScale * _openDoorIconPulseScale, _openDoorIconPulseHalfCycleDuration)
                .WithEase(Ease.InOutSine)
                .WithLoops(-1, LoopType.Yoyo)
                .WithScheduler(MotionScheduler.UpdateRealtime)
                .BindToLocalScale(_roomIconTransform);
        }

        private void StopOpenDoorIconPulse()
        {
            _roomIconPulseHandle.TryCancel();

            if (_roomIconTransform)
            {
                _roomIconTransform.localScale = _roomIconDefaultScale;
            }
        }

        /// <summary>
        /// With 3 levels in the biome, index 2 is the final room; the zero check keeps an empty
        /// biome from ever matching.
        /// </summary>
        private static bool IsFinalRoom()
        {
            return MMSingleton<RunManager>.HasInstance
                && MMSingleton<RunManager>.Instance.RoundInProgress
                && RunManager.LevelsInCurrentBiome > 0
                && MMSingleton<RunManager>.Instance.CurrentLevelIndex == RunManager.LevelsInCurrentBiome - 1;
        }
    }
}
