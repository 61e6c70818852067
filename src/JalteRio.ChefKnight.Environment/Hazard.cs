/*
 * A pooled hazard that can fly in a straight line. Fire cancels any earlier flight and starts
 * FlyAsync under a token linked to the caller's token and the object's destroy token. FlyAsync
 * moves the object each frame and releases it back through its pool handle when the flight ends
 * normally. Disabling the object cancels the flight.
 */
using System.Threading;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace JalteRio.ChefKnight.Environment {
    public class Hazard : MonoBehaviour, IPoolable<Hazard> {
        [SerializeField]
        private bool _applySpawnRotation = true;

        public bool ApplySpawnRotation => _applySpawnRotation;

        MultiPool<Hazard>.Handle _pool;

        /// <summary>
        /// Returned by ref so the pool can write the handle straight into this field.
        /// </summary>
        public ref MultiPool<Hazard>.Handle Pool => ref _pool;

        public bool IsActive {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }

        public void Release() => this.Pool.Release(this);

        private CancellationTokenSource _fireCancellation;

        // Flies along direction until it leaves the level border, the lifetime (seconds, negative = none) ends, the token cancels or the hazard is released.
        public void Fire(Vector2 direction, float velocity, CancellationToken cancellationToken, float lifetime = -1f) {
            _fireCancellation.TryCancel();
            _fireCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, destroyCancellationToken);
            FlyAsync(direction.normalized * velocity, lifetime, _fireCancellation.Token).Forget();
        }

        private void OnDisable() => _fireCancellation.TryCancel();

        private async UniTaskVoid FlyAsync(Vector2 velocity, float lifetime, CancellationToken cancellationToken) {
            // A lifetime of 0 sets endTime to now, so the loop never runs and the hazard is
            // released at once.
            float endTime = lifetime < 0f ? float.PositiveInfinity : Time.time + lifetime;
            while (Time.time < endTime && !HasLeftLevel(velocity)) {
                // On cancellation it returns without calling Release, leaving the pool handle to
                // whoever cancelled.
                if (await UniTask.Yield(cancellationToken).SuppressCancellationThrow()) return;
                transform.position += (Vector3)(velocity * Time.deltaTime);
            }

            Release();
        }

        /// <summary>
        /// Without a LevelBorder this never reports leaving. A hazard outside the border only
        /// counts as gone while moving away from the border's centre, so one fired inward from
        /// outside keeps flying.
        /// </summary>
        private bool HasLeftLevel(Vector2 velocity) {
            if (!LevelBorder.Instance) return false;

            Rect border = LevelBorder.Instance.Border;
            Vector2 position = transform.position;
            return !border.Contains(position) && Vector2.Dot(position - border.center, velocity) > 0f;
        }
    }
}
