/*
 * Scales and rotates a UI RectTransform while it is hovered or selected, and animates it back on
 * exit or deselect. Pointer enter goes through OnSelect and pointer exit through OnDeselect. Each
 * cancels the running motion before starting its own, so only one motion runs at a time. A
 * non-interactable selectable never starts the enter animation but still plays the exit. Both
 * animations run on unscaled time, so they also play while the game is paused.
 */
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class PlayAnimationOnHighlight : MonoBehaviour,
            IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField]
        private Selectable _selectable;
        [SerializeField]
        private Animation _enter;
        [SerializeField]
        private Animation _exit;
        private MotionHandle _handle;

        private RectTransform RectTransform => transform as RectTransform;
        /// <summary>
        /// With no Selectable found, the element counts as interactable.
        /// </summary>
        private bool IsInteractable => !_selectable || _selectable.interactable;

        private void Awake()
        {
            // Falls back to a Selectable on the same object, which may still be absent.
            if (!_selectable)
                _selectable = GetComponent<Selectable>();
        }

        private void OnDisable()
        {
            // On disable the motion is cancelled and the exit pose is applied at once, so a
            // re-enabled element starts at rest. Only the z angle is replaced, and x and y keep
            // their values.
            _handle.TryCancel();
            RectTransform.localScale = _exit.scale.value;
            var angles = RectTransform.localRotation.eulerAngles;
            angles.z = _exit.rotation.value;
            RectTransform.localRotation = Quaternion.Euler(angles);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!IsInteractable)
                return;
            OnSelect(eventData);
        }

        public void OnPointerExit(PointerEventData eventData)
            => OnDeselect(eventData);

        public void OnSelect(BaseEventData eventData)
        {
            if (!IsInteractable)
                return;
            _handle.TryCancel();
            // With two yoyo loops, the rotation swings to the target and back to its start, while
            // the scale stays at the enter value.
            _handle = Play(_enter, 2);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _handle.TryCancel();
            // Exit ignores interactability, so an element disabled while highlighted still returns
            // to rest.
            _handle = Play(_exit);
        }

        private MotionHandle Play(in Animation animation, int loops = 1)
        {
            var handle = animation.Create(RectTransform, loops).Run();
            // Links the motion to destroyCancellationToken. The returned task is not awaited.
            handle.ToUniTask(destroyCancellationToken);
            return handle;
        }

        [System.Serializable]
        public struct Animation
        {
            /// <summary>
            /// Each value is the target the motion moves to. For rotation it is the local z angle
            /// in degrees.
            /// </summary>
            public AnimationSingle<Vector3> scale;
            public AnimationSingle<float> rotation;

            [System.Serializable]
            public struct AnimationSingle<T> where T : unmanaged
            {
                public T value;
                public float duration;
                public Ease ease;
            }
        }
    }

    public static class AnimationExtensions
    {
        /// <summary>
        /// Both tweens are inserted at time 0, so they run together. Each starts from the element's
        /// current scale or angle, so an interrupted animation carries on from where it stopped.
        /// </summary>
        public static MotionSequenceBuilder Create(this in PlayAnimationOnHighlight.Animation animation, RectTransform transform, int loops = 1)
        {
            var sequence = LSequence.Create();
            var scaleTween = LMotion.Create(transform.localScale, to: animation.scale.value, duration: animation.scale.duration)
                    .WithEase(animation.scale.ease)
                    .WithScheduler(MotionScheduler.UpdateRealtime)
                    .BindToLocalScale(transform);

            sequence = sequence.Insert(0f, scaleTween);

            // The start angle is not the raw euler z but the result of Math.GetClosestAngle
            // applied to the target and the current z.
            var angleToMoveTo = Math.GetClosestAngle(animation.rotation.value, transform.localRotation.eulerAngles.z);
            // The duration is split across the loops, so a 0.4 s rotation with 2 loops runs as two
            // 0.2 s legs: out to the target, then back.
            var rotationTween = LMotion.Create(angleToMoveTo, to: animation.rotation.value, duration: animation.rotation.duration / loops)
                    .WithLoops(loops, LoopType.Yoyo)
                    .WithEase(animation.rotation.ease)
                    .WithScheduler(MotionScheduler.UpdateRealtime)
                    .BindToLocalEulerAnglesZ(transform);
            sequence = sequence.Insert(0f, rotationTween);

            return sequence;
        }
    }
}
