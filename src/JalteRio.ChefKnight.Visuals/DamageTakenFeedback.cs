/*
 * Plays a hit reaction: a squash-and-stretch scale, a flash from white to a tint colour and back
 * on the sprite renderers, a random clip at a random pitch, and an optional particle effect. The
 * scale and tint motions share one sequence held in _motion. That sequence is cancelled before
 * each replay, on disable, on destroy, and by ResetFeedbackState, which also restores scale and
 * colour and stops the effect. In the editor, OnValidate fills the renderer list when it is empty.
 */
using JalteRio.Utils;
using LitMotion;
using MoreMountains.Tools;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight.Visuals
{
    using static Utils.Extensions.CollectionsExtensions;
    using static Utils.Extensions.RandomExtensions;
    using static Utils.Extensions.MinMaxExtensions;

	public class DamageTakenFeedback : MonoBehaviour
	{
        /// <summary>
        /// Both axes animate from min to max over _scaleDuration. Each axis curve gives the
        /// progress at each moment, so a curve that ends at 0 brings that axis back to min.
        /// </summary>
        [SerializeField] MinMax _scale = new(1, 1.3f);
        [SerializeField] float _scaleDuration = 0.25f;
        [Header("Scale")]
        [SerializeField] Transform _scaleTarget;
        [SerializeField] AnimationCurve _animationX;
        [SerializeField] AnimationCurve _animtionY;

        /// <summary>
        /// The tint reaches _tintColor in this time and returns on the second yoyo loop, so the
        /// default flash lasts 0.25 in total.
        /// </summary>
        [SerializeField] float _tintHalfDuration = 0.125f;
        [Header("Tint")]
        [SerializeField] SpriteRenderer[] _renderers;
        [SerializeField] AnimationCurve _tintCurve;
        [SerializeField] Color _tintColor;

        [Header("VFX")]
        [SerializeField] ParticleSystem _vfx;

        [Header("Audio")]
        [SerializeField] AudioClip[] _audio;
        [SerializeField] AudioMixerGroup _audioGroup;
        [SerializeField] MinMax _pitch = new(0.9f, 1.1f);

        MotionHandle _motion;

        void OnValidate()
        {

            // Refills only when nothing usable is assigned. It prefers the sprite renderers of a
            // child outline target, including inactive children, and otherwise takes every child
            // sprite renderer.
            if(_renderers.NullOrEmpty() || _renderers.All(r => !r))
            {
                if(GetComponentInChildren<Utils.Outline.JumpFloodOutlineTarget>(true) is { } outlineTarget)
                {
                    _renderers = outlineTarget.Renderers.OfType<SpriteRenderer>().ToArray();
                }
                else
                {
                    _renderers = GetComponentsInChildren<SpriteRenderer>();
                }
            }
        }

		void OnDisable() => _motion.TryCancel();

		void OnDestroy() => _motion.TryCancel();

        public void ResetFeedbackState()
        {
            _motion.TryCancel();

            // Reset scale to default
            if (_scaleTarget) _scaleTarget.localScale = Vector3.one;

            if (_renderers != null)
            {
                foreach (var renderer in _renderers)
                {
                    if (renderer) renderer.color = Color.white;
                }
            }

            // Stop VFX if playing
            if (_vfx) _vfx.Stop(true);
        }

        public void PlayFeedbacks()
        {
            // Returns before anything plays, so an inactive object or one with no scale target
            // also gets no sound and no effect.
            if (!isActiveAndEnabled || !_scaleTarget) return;

            _motion.TryCancel();

            _motion = LSequence.Create()
                .Insert(0, LMotion.Create(_scale.min, _scale.max, _scaleDuration).WithEase(_animationX).Bind(this, (scale, feedback) => feedback.SetScaleX(scale)))
                .Insert(0, LMotion.Create(_scale.min, _scale.max, _scaleDuration).WithEase(_animtionY).Bind(this, (scale, feedback) => feedback.SetScaleY(scale)))
                .Insert(0, LMotion.Create(Color.white, _tintColor, _tintHalfDuration).WithEase(_tintCurve).WithLoops(2, LoopType.Yoyo).Bind(_renderers, (color, renderers) =>
                {
                    if (renderers == null)
                        return;

                    foreach (var renderer in renderers)
                    {
                        if (!renderer) continue;

                        renderer.color = color;
                    }
                }))
                .Run();

            // Picks one clip at random from _audio and plays it on the SFX track at full volume,
            // with a pitch drawn from the _pitch range.
            MMSoundManagerSoundPlayEvent.Trigger(_audio.GetRandom(), new()
            {
                MmSoundManagerTrack = MMSoundManager.MMSoundManagerTracks.Sfx,
                Volume = 1,
                AudioGroup = _audioGroup,
                Pitch = _pitch.Random(), 
            });

            if (_vfx) _vfx.Play();
        }

        /// <summary>
        /// Writes only x and leaves y to the other motion, so the two axis motions can drive the
        /// same localScale side by side.
        /// </summary>
        void SetScaleX(float scale)
        {
            if (!_scaleTarget) return;
            var localScale = _scaleTarget.localScale;
            localScale.x = scale;
            _scaleTarget.localScale = localScale;
        }

        void SetScaleY(float scale)
        {
            if (!_scaleTarget) return;
            var localScale = _scaleTarget.localScale;
            localScale.y = scale;
            _scaleTarget.localScale = localScale;
        }
	}
}
