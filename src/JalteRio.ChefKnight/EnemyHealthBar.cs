/*
 * A pooled health bar that follows a damageable target and mirrors its HP. Assigning View unhooks
 * the previous target and picks the transform to follow. It then subscribes to DamageTaken and
 * refreshes the bar at once. Update copies the followed position every frame. The bar returns
 * itself to its MultiPool when the followed transform is gone, when HP reaches zero or below, or
 * when the run ends or a level transition happens. OnDisable clears the target, so a bar going
 * back to the pool keeps no event subscription.
 */
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public class EnemyHealthBar : MonoBehaviour, IViewAble<IDamageable>, IPoolable<EnemyHealthBar>
    {
        [SerializeField] private Slider _slider;
        [SerializeField] private TMPro.TextMeshProUGUI _text;

        private IDamageable _target;
        private Transform _follow;
        private MultiPool<EnemyHealthBar>.Handle _handle;

        public IDamageable View
        {
            get => _target;
            set
            {
                // Reassigning the same target is a no-op, which prevents a second DamageTaken
                // subscription.
                if (ReferenceEquals(_target, value))
                {
                    return;
                }

                ClearTarget();
                _target = value;

                // The component is enabled only while it has a target, so Update never runs for an
                // empty bar.
                enabled = _target != null;
                if (_target == null)
                {
                    return;
                }

                Transform targetTransform = _target.transform;
                // Unity's null test also catches a transform whose object has been destroyed.
                if (!targetTransform)
                {
                    ClearTarget();
                    enabled = false;
                    return;
                }

                // A first child is followed when present, otherwise the target's root transform.
                _follow = targetTransform.childCount > 0
                    ? targetTransform.GetChild(0)
                    : targetTransform;

                _target.DamageTaken += UpdateBar;
                // An immediate refresh keeps a reused bar from showing its previous target's
                // value.
                UpdateBar(_target.CurrentHP, _target.MaxHealth);
            }
        }

        /// <summary>
        /// Returning by ref lets the pool write the handle in place.
        /// </summary>
        public ref MultiPool<EnemyHealthBar>.Handle Pool => ref _handle;

        public bool IsActive
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }

        private void Awake()
        {
            // These subscriptions last from Awake to OnDestroy, so they stay active while the bar
            // sits inactive in the pool.
            RunManager.OnRunEnded += Release;
            RunManager.DuringLevelTransition += Release;
        }

        private void OnDestroy()
        {
            RunManager.OnRunEnded -= Release;
            RunManager.DuringLevelTransition -= Release;
        }

        private void OnDisable()
        {
            ClearTarget();
        }

        private void Update()
        {
            if (!_follow)
            {
                Release();
                return;
            }

            transform.position = _follow.position;
        }

        private void UpdateBar(float current, float max)
        {
            if (current <= 0)
            {
                Release();
            }

            // The slider takes a fraction, e.g. 30 of 120 HP gives 0.25.
            _slider.value = current / max;
            _text.text = CombatNumberFormatter.FormatRounded(current);
        }

        private void UpdateBar(DamageTakenEvent damage) => UpdateBar(damage.current, damage.max);

        /// <summary>
        /// The handler is removed before the reference is dropped; afterwards the old target can no
        /// longer be reached to unsubscribe.
        /// </summary>
        private void ClearTarget()
        {
            if (_target != null)
            {
                _target.DamageTaken -= UpdateBar;
            }

            _target = null;
            _follow = null;
        }

        private void Release()
        {
            PoolableExtensions.Release(this);
        }
    }
}
