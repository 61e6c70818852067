/*
 * Plays MMF_Player feedbacks for one projectile's launch, hit, terrain-hit and final-collision
 * events. Any feedback that is left unassigned is skipped.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class ProjectileFeedbacks : MonoBehaviour
    {
        [SerializeField] private Projectile _projectile;
        [SerializeField] private MMF_Player _launchFeedback;
        [SerializeField] private MMF_Player _hitFeedback;
        [SerializeField] private MMF_Player _hitTerrainFeedback;
        [SerializeField] private MMF_Player _finalCollisionFeedback;

        /// <summary>
        /// Handlers stay subscribed from Awake until OnDestroy, so they survive pool cycles of the
        /// projectile.
        /// </summary>
        private void Awake()
        {
            if (!_projectile) return;
            _projectile.OnLaunchProjectile += PlayLaunch;
            _projectile.OnProjectileHit += PlayHit;
            _projectile.OnProjectileHitTerrain += PlayHitTerrain;
            _projectile.OnFinalCollisionEvent += PlayFinalCollision;
        }

        private void OnDestroy()
        {
            if (!_projectile) return;
            _projectile.OnLaunchProjectile -= PlayLaunch;
            _projectile.OnProjectileHit -= PlayHit;
            _projectile.OnProjectileHitTerrain -= PlayHitTerrain;
            _projectile.OnFinalCollisionEvent -= PlayFinalCollision;
        }

        private void PlayLaunch()
        {
            if (_launchFeedback)
            {
                _launchFeedback.PlayFeedbacks();
            }
        }

        /// <summary>
        /// The hit target is not used; the same feedback plays whatever was hit.
        /// </summary>
        private void PlayHit(IDamageable _)
        {
            if (_hitFeedback)
            {
                _hitFeedback.PlayFeedbacks();
            }
        }

        private void PlayHitTerrain()
        {
            if (_hitTerrainFeedback)
            {
                _hitTerrainFeedback.PlayFeedbacks();
            }
        }

        private void PlayFinalCollision()
        {
            if (_finalCollisionFeedback)
            {
                _finalCollisionFeedback.PlayFeedbacks();
            }
        }
    }
}
