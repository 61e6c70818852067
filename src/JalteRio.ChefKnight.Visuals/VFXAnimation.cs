/*
 * Pooled effect driven by a legacy Animation. Each enable plays the animation and waits until it
 * stops, then releases the effect to its pool. Disabling cancels the wait.
 */
using System.Threading;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Animation))]
    public class VFXAnimation : VFX
    {
        [SerializeField] private Animation _animation;
        private CancellationTokenSource _cts;

        public Animation Animation => _animation;
        
        private void OnEnable()
        {
            PlayAnimation(this.GetCancellationTokenSource(ref _cts)).Forget();
        }

        private void OnDisable()
        {
            _cts.TryCancel();
        }
        
        private async UniTaskVoid PlayAnimation(CancellationToken cancellationToken)
        {
            _animation.Play();
            // When cancelled, SuppressCancellationThrow yields true and the method returns without
            // releasing.
            if (await UniTask.WaitWhile(_animation, static a => a.isPlaying, cancellationToken: cancellationToken).SuppressCancellationThrow()) return;
            // Stops when the component was destroyed during the wait.
            if (!this) return;
            Release();
        }

        public static implicit operator Animation(VFXAnimation vfx) => vfx._animation;
    }
}
