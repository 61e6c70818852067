/*
 * Base for a slider bar whose fill comes from the subclass's CurrentResourcePercentage. Start sets
 * the value at once, and UpdateBarAnimated tweens from the slider's current value to the target
 * with an OutQuad ease on the real-time update scheduler. A single motion handle is cancelled
 * before each new tween and on disable, so only one tween writes to the slider.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using JalteRio.Utils;
using UnityEngine;
using UnityEngine.UI;
namespace JalteRio.ChefKnight.UI
{
    public abstract class ResourceBar : MonoBehaviour
    {
        [SerializeField]
        protected Slider _slider;
        [SerializeField]
        protected float _animationDuration = .25f;
        /// <summary>
        /// Handle of the running tween; cancelling it before starting another keeps two tweens from
        /// fighting over the slider value.
        /// </summary>
        protected MotionHandle _motionHandle;
        protected abstract float CurrentResourcePercentage { get; }

        protected virtual void Start()
        {
            UpdateBar();
        }

        protected virtual void UpdateBar()
        {
            UpdateSlider(CurrentResourcePercentage);
        }

        protected void UpdateSlider(float resourcePercentage)
        {
            if (!_slider)
            {
                return;
            }

            _slider.value = resourcePercentage;
        }

        protected virtual void UpdateBarAnimated()
        {
            UpdateSliderAnimated(CurrentResourcePercentage);
        }

        protected virtual void UpdateSliderAnimated(float resourcePercentage)
        {
            if (!_slider)
            {
                return;
            }

            _motionHandle.TryCancel();
            _motionHandle = LMotion
                           .Create(_slider.value, resourcePercentage, _animationDuration)
                           .WithEase(Ease.OutQuad)
                           .WithScheduler(MotionScheduler.UpdateRealtime)
                           .Bind(this,
                                (value, resourceBar) =>
                                {
                                    // The bar or slider can be destroyed while the tween runs, so
                                    // each frame rechecks both before writing.
                                    if (!resourceBar || !resourceBar._slider)
                                    {
                                        return;
                                    }

                                    resourceBar._slider.value = value;
                                });
        }

        protected virtual void OnDisable()
        {
            _motionHandle.TryCancel();
        }
    }
}
