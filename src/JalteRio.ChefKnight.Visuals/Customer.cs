/*
 * A pooled customer that walks to positions and carries a dish item while driving its Animator's
 * movement-speed and happy parameters. WalkToDelayed waits a reaction delay, then runs a
 * cancellable local-position motion through WalkTo. CarryDish parents a dish to the customer and
 * eases it to the carry offset. Deactivating through IsActive releases any carried dish, and the
 * release waits a frame when it happens while OnDisable is cancelling motions.
 */
using JalteRio.ChefKnight.Pool;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    using CustomerPoolHandle = MultiPool<Customer>.Handle;

	public class Customer : MonoBehaviour, IPoolable<Customer>
	{
		[SerializeField] float _speed = 1.0f;
		[SerializeField] float _reactionTime = 0.2f;
		[SerializeField] Ease _walkEase = Ease.InOutQuad;
		[SerializeField] Animator _animator;
		[SerializeField] Vector2 _dishCarryOffset = new(0, 1);
		[SerializeField] float _dishCarryDuration = 0.25f;
		[SerializeField] Ease _dishCarryEase;

		CustomerPoolHandle _handle;
        Item _carriedDish;
		int _movementSpeedHash;
		int _happyHash;
		MotionHandle _currentMovemet;
		MotionHandle _carryDish;
		/// <summary>
		/// True only while OnDisable cancels motions. A deactivation triggered during that window
		/// defers the dish release, and the deferred flag keeps at most one deferred release
		/// pending.
		/// </summary>
		bool _isDisabling;
		bool _isReleaseCarriedDishDeferred;

        public ref CustomerPoolHandle Pool => ref _handle;
		public bool IsActive
		{
			get => gameObject.activeSelf;
			set
			{
				// Setting the current state does nothing, so a dish is released only on a real
				// change from active to inactive.
				if (value == gameObject.activeSelf) return;

				if (!value && _carriedDish)
				{
					if (_isDisabling) ReleaseCarriedDishDeferred().Forget();
					else 
                        ReleaseCarriedDish();
                }

				gameObject.SetActive(value);
            }
        }

        public Vector2 DishCarryOffset => _dishCarryOffset;

		void Start()
		{
			// Makes a reused pooled customer start from the Animator's default state instead of
			// where it was disabled.
			_animator.keepAnimatorStateOnDisable = false;
			_movementSpeedHash = Animator.StringToHash("MovementSpeed");
            _happyHash = Animator.StringToHash("Happy");
        }

		void OnDisable()
		{
			_isDisabling = true;
			_currentMovemet.TryCancel();
			_carryDish.TryCancel();
			_isDisabling = false;
        }

        public async UniTask WalkToDelayed(Vector2 position, float delayMultiplier = 1f, float maxDuration = float.PositiveInfinity, System.Threading.CancellationToken waitCancellationToken = default)
		{
			float delay = _reactionTime;
            var start = (Vector2)transform.localPosition;
            var distance = (position - start).magnitude;
			var duration = distance / _speed;
            // Both values are capped together so that delay plus walk fits within maxDuration.
            // With the default infinite maxDuration, neither value changes.
            GetAdjustedDurationAndDelay(ref duration, ref delay, maxDuration);
            // The multiplier is applied after the cap, so a multiplier above 1 can push the total
            // past maxDuration.
            delay *= delayMultiplier;

            // The token cancels only this wait. The walk itself is not tied to it.
            if(delay > 0) await UniTask.WaitForSeconds(delay, cancellationToken: waitCancellationToken);

            _animator.SetFloat(_movementSpeedHash, 1);

            await WalkTo(position, start, duration);

            _animator.SetFloat(_movementSpeedHash, 0);
        }

		public MotionHandle WalkTo(Vector2 position, Vector2 startPosition, float duration)
		{
			// Cancels any earlier walk so that two motions never write the position at once.
			_currentMovemet.TryCancel();
			return _currentMovemet = LMotion.Create(startPosition, position, duration)
                .WithEase(_walkEase)
				.WithScheduler(MotionScheduler.PreLateUpdate)
				.WithImmediateBind(false)
                .BindToLocalPositionXY(transform);
		}

		public MotionHandle CarryDish(Item dish)
		{
            // Carrying a new dish releases the previous one first.
            if (_carriedDish) ReleaseCarriedDish();
            _carriedDish = dish;
            var dishTransform = dish.transform;
            dishTransform.SetParent(transform);

            _animator.SetBool(_happyHash, true);

            return _carryDish = LMotion.Create((Vector2)dishTransform.localPosition, _dishCarryOffset, _dishCarryDuration)
                .WithEase(_dishCarryEase)
                .WithScheduler(MotionScheduler.PreLateUpdate)
                .BindToLocalPositionXY(dishTransform);
        }

		void ReleaseCarriedDish()
        {
            _carriedDish.Release();
            _carriedDish = null;
        }

		async UniTaskVoid ReleaseCarriedDishDeferred()
		{
			if (_isReleaseCarriedDishDeferred) return;
			_isReleaseCarriedDishDeferred = true;
			// Waits until PostLateUpdate of the next frame. If the customer is destroyed first,
			// the wait reports cancellation and this call does not release the dish.
			var canceled = await UniTask.NextFrame(PlayerLoopTiming.PostLateUpdate, destroyCancellationToken)
				.SuppressCancellationThrow();
			_isReleaseCarriedDishDeferred = false;
			if (!canceled && _carriedDish) ReleaseCarriedDish();
        }

        /// <summary>
        /// Keeps the ratio between walk and delay while shrinking each to its share of maxDuration,
        /// and never lengthens either. For example, duration 3, delay 1 and maxDuration 2 give
        /// shares of 0.75 and 0.25, so the result is duration 1.5 and delay 0.5.
        /// </summary>
        static void GetAdjustedDurationAndDelay(ref float duration, ref float delay, float maxDuration)
        {
            var movementRelativeDuration = duration / (duration + delay);
            var delayRelativeDuration = 1 - movementRelativeDuration;
            duration = math.min(duration, maxDuration * movementRelativeDuration);
            delay = math.min(delay, maxDuration * delayRelativeDuration);
        }
    }

    public static class CustomerExtensions
    {
        public static Vector2 GetDishCarryPosition(this Customer customer) =>
            (Vector2)customer.transform.position + customer.DishCarryOffset;
    }
}
