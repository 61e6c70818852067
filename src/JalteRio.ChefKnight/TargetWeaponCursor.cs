/*
 * Fires the hammer projectile at the world point under the last aim position the input listener
 * reported, on a fixed-step timer of one shot every 1/hammerFireRate seconds. The timer is held at
 * zero while the hammer is locked or its fire rate is not positive. TotalTime and CurrentTimer
 * expose the timer through IAttackTimer.
 */
using JalteRio.ChefKnight.Progression;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public partial class TargetWeaponCursor : MonoBehaviour, IAttackTimer
    {
        [Header("References")]
        [SerializeField] private GoldenSlimeBoostsManager goldenSlimeBoostsManager;
        [SerializeField] private SpawnProjectileOnFire spawnProjectileOnFire;
        
        private float _attackTimer = 0;
        /// <summary>
        /// A non-positive rate gives infinity, so the timer never reaches it.
        /// </summary>
        public float TotalTime => FireRate > 0f ? (1f / FireRate) : float.PositiveInfinity;
        public float CurrentTimer => _attackTimer;
        private float FireRate => PlayerStatsManager.Instance.Stats.weapon.hammerFireRate;
        private bool IsUnlocked => PlayerStatsManager.Instance.Stats.weapon.IsHammerUnlocked();

        private Vector2 _screenPos;
        private Camera _camera;
        private IO.InputListener inputListener;

        private void Awake()
        {
            _camera = Camera.main;
            inputListener = IO.InputListener.Instance;
        }
        
        private void OnEnable()
        {
            if (inputListener)
                inputListener.AimScreen += CacheScreen;
        }

        private void OnDisable()
        {
            if (inputListener)
                inputListener.AimScreen -= CacheScreen;
        }

        private void FixedUpdate()
        {
            if (!IsUnlocked || FireRate <= 0f)
            {
                _attackTimer = 0f;
                return;
            }

            // Example: a rate of 2 gives a TotalTime of 0.5, reached after 25 steps of 0.02 s.
            // Resetting to 0 drops any overshoot.
            _attackTimer += Time.fixedDeltaTime;

            if (_attackTimer >= TotalTime)
            {
                _attackTimer = 0;
                
                // The Vector2 screen position converts with z of 0, and the world result loses its
                // z when passed as a Vector2.
                ThrowProjectile(_camera.ScreenToWorldPoint(_screenPos));
            }
        }

        private void ThrowProjectile(Vector2 position)
        {
            spawnProjectileOnFire.FireProjectilePositionExternal(position);
        }

        private void CacheScreen(Vector2 pos)
        {
            // Holds the last reported position; before any report it is (0,0), the bottom-left
            // corner of the screen.
            _screenPos = pos;
        }
    }
}
