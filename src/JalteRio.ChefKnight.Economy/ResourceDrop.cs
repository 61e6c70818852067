/*
 * Manages a pooled pickup that holds an amount of one Resource, shows that resource's icon and
 * scales its transform by the amount. Setting Resource, Amount or VisualScaleMultiplier reapplies
 * the scale against a base scale captured once from the authored transform. Pickup awards the
 * amount through CollectResource.Collect at most once per activation and then raises OnPickup.
 * OnDisable resets the amount, the multiplier and the award flag so a pooled instance starts
 * fresh.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight.Economy
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class ResourceDrop : MonoBehaviour, IPickupAble, Pool.IPoolable<ResourceDrop>, IPickupAbleWorld
    {
        [SerializeField] private SpriteRenderer _spriteRenderer;
        [SerializeField] private CircleCollider2D _collider;
        [SerializeField] private TrailRenderer _trailRenderer;
        [FormerlySerializedAs("<Amount>k__BackingField")][SerializeField] ulong _amount = 1;
        [SerializeField, Min(0)] private float _visualScaleMultiplier = 1f;

        [SerializeField] private int _environmentLayer;
        [SerializeField] private int _vfxLayer;

        private Resource _resource;
        private Pool.MultiPool<ResourceDrop>.Handle _pool;
        private Vector3 _baseScale;
        private bool _hasBaseScale;
        /// <summary>
        /// Set by CommitCollection and cleared in OnDisable, so each activation awards at most
        /// once.
        /// </summary>
        private bool _collectionCommitted;
        public Resource Resource {
            get => _resource;
            set {
                _resource = value;
                // A null resource clears the sprite instead of leaving the previous icon.
                _spriteRenderer.sprite = _resource != null ? _resource.Icon : null;
                ApplyAmountScale();
            }

        }
        public ulong Amount {
            get => _amount;
            set {
                _amount = value;
                ApplyAmountScale();
            }
        }
        public float VisualScaleMultiplier {
            get => _visualScaleMultiplier;
            set {
                // Negative values clamp to 0, which shrinks the drop to zero size.
                _visualScaleMultiplier = Mathf.Max(0, value);
                ApplyAmountScale();
            }
        }
        public ref Pool.MultiPool<ResourceDrop>.Handle Pool => ref _pool;
        public Collider2D Collider => _collider;
        public bool IsActive {
            set => gameObject.SetActive(value);
            get => gameObject.activeSelf;
        }
        public bool Grabbed { get; set; }
        public event UnityAction<ResourceDrop, ulong> OnPickup;

        void Awake() {
            // Caching here records the authored scale before any setter changes the transform.
            CacheBaseScale();
            ApplyAmountScale();
        }

        void OnDisable() {
            _trailRenderer.Clear();
            // These go through the setters, so the scale is recomputed at the defaults before the
            // instance is reused.
            VisualScaleMultiplier = 1f;
            Amount = 1;
            _collectionCommitted = false;
        }

        /// <summary>
        /// World-pickup hook. Commits the collection while the drop is active, then raises OnPickup.
        /// </summary>
        public void Pickup() {
            // Only commit inventory effects while the drop is actually live.
            if (!gameObject.activeSelf) return;
            // The award happens before listeners run. OnPickup is raised even when
            // CommitCollection returned early, and it passes the same Amount.
            CommitCollection();
            OnPickup?.Invoke(this, Amount);
        }
        /// <summary>
        /// Awards the drop exactly once.
        /// </summary>
        public void CommitCollection() {
            // A null resource returns without setting the flag, so a later call after Resource is
            // assigned can still award.
            if (_collectionCommitted || _resource == null) return;
            _collectionCommitted = true;
            // CollectResource owns the actual grant path.
            CollectResource.Collect(transform.position, _resource, _amount);
        }

        public void SetLayer(IPickupAble.SortingLayer layer) {
            // The default case keeps the sprite's current sorting layer and only turns masking
            // off.
            var (id, interaction) = layer switch
            {
                IPickupAble.SortingLayer.Environment => (
                    id: _environmentLayer,
                    interaction: SpriteMaskInteraction.VisibleInsideMask
                ),
                IPickupAble.SortingLayer.VFX => (
                    id: _vfxLayer,
                    interaction: SpriteMaskInteraction.None
                ),
                _ => (
                    id: _spriteRenderer.sortingLayerID,
                    interaction: SpriteMaskInteraction.None
                )
            };
            // The trail always takes the sprite's layer and mask, so the two render together.
            _trailRenderer.sortingLayerID = _spriteRenderer.sortingLayerID = id;
            _trailRenderer.maskInteraction = _spriteRenderer.maskInteraction = interaction;
        }

        private void CacheBaseScale() {
            // Later calls return here, so scaling always multiplies the original size and never
            // compounds.
            if (_hasBaseScale) return;

            _baseScale = transform.localScale;
            _hasBaseScale = true;
        }

        private void ApplyAmountScale() {
            CacheBaseScale();

            // Only field resources grow with amount. Other resources keep their authored 1x scale.
            // VisualScaleMultiplier is applied separately from the amount scale and is reset to 1 in OnDisable.
            if (_resource == null || _resource.Type != ResourceType.Feild) {
                transform.localScale = _baseScale * _visualScaleMultiplier;
                return;
            }

            // Checking <= 1 first keeps _amount - 1 from wrapping when the ulong is 0. For
            // example, amount 1 gives a bonus of 0 and a scale of 1x, and amount 3 gives 2 and
            // 1.5x. Amount 10 is capped at 3, giving 1.75x.
            ulong bonusAmount = _amount <= 1 ? 0 : Math.Min(3, _amount - 1);
            float visibleAmountScale = 1f + (0.25f * bonusAmount);
            transform.localScale = _baseScale * visibleAmountScale * _visualScaleMultiplier;
        }
    }
}
