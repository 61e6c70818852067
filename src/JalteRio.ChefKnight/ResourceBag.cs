/*
 * Pooled pickup bag that raises pickup events when the player's collider touches it. OnEnable
 * re-arms a reused bag. InitPickupSequence disables the collider, fires OnPickUp and the static
 * OnBagPickUpStatic, awaits the pickup feedback and then fires OnPickUpAnimationEnded, which the
 * spawner uses to return the bag to its pool.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class ResourceBag : MonoBehaviour, IPoolable<ResourceBag>
    {
        [field: SerializeField]
        public Collider2D Collider { get; private set; }
        [SerializeField]
        private LayerMask playerLayer;
        [SerializeField]
        private MMF_Player MMF_OnSpawn;
        [SerializeField]
        private MMF_Player MMF_OnPickUp;
        private bool _isPickedUp;
        private MultiPool<ResourceBag>.Handle _pool;

        public static event System.Action OnBagPickUpStatic;
        public event System.Action<ResourceBag> OnPickUp;
        public event System.Action<ResourceBag> OnPickUpAnimationEnded;

        private void OnEnable()
        {
            if (Collider) Collider.enabled = true;
            MMF_OnSpawn.PlayFeedbacks();
            // Clearing the flag lets a bag taken from the pool again be picked up.
            _isPickedUp = false;
        }
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!enabled)
            {
                return;
            }
            if (!playerLayer.Contains(other.gameObject.layer))
            {
                return;
            }
            if (other == PlayerManager.Instance.Collider)
                InitPickupSequence().Forget();
        }
        private async UniTaskVoid InitPickupSequence()
        {
            if (!gameObject.activeSelf || _isPickedUp)
            {
                return;
            }
            // The flag and the disabled collider turn a second trigger, in the same frame or
            // during the feedback, into a no-op.
            _isPickedUp = true;
            if (Collider) Collider.enabled = false;
            OnPickUp?.Invoke(this);
            OnBagPickUpStatic?.Invoke();
            await MMF_OnPickUp.PlayFeedbacksUniTask();
            OnPickUpAnimationEnded?.Invoke(this);
        }

        /// <summary>
        /// Returned by ref so the pool can write the handle straight into this bag's field.
        /// </summary>
        public ref MultiPool<ResourceBag>.Handle Pool { get { return ref _pool; } }
        public bool IsActive { get => gameObject.activeSelf; set => gameObject.SetActive(value); }
    }
}
