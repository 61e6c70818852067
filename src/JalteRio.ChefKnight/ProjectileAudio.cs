/*
 * Plays positional sound effects for one projectile by listening to its launch, hit, terrain-hit
 * and final-collision events through the sound manager, each on its own mixer group. A slot with
 * no clip stays silent.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight
{
    public class ProjectileAudio : MonoBehaviour
    {
        [SerializeField] private Projectile _projectile;
        [SerializeField] private AudioClip _launchAudio;
        [SerializeField] private AudioClip _hitAudio;
        [SerializeField] private AudioClip _hitTerrainAudio;
        [SerializeField] private AudioClip _finalCollisionAudio;
        [SerializeField] private AudioMixerGroup _audioGroupLaunch;
        [SerializeField] private AudioMixerGroup _audioGroupHit;
        [SerializeField] private AudioMixerGroup _audioGroupHitTerrain;
        [SerializeField] private AudioMixerGroup _audioGroupFinalCollision;

        /// <summary>
        /// Subscribing in Awake and unsubscribing in OnDestroy keeps the handlers attached while a
        /// pooled projectile is disabled and enabled again.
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
            if (_launchAudio)
            {
                MMSoundManagerSoundPlayEvent.Trigger(_launchAudio, MMSoundManager.MMSoundManagerTracks.Sfx,
                    _projectile.transform.position, audioGroup: _audioGroupLaunch);
            }
        }

        private void PlayHit(IDamageable target)
        {
            if (_hitAudio)
            {
                // The hit sound plays at the target's position; the other sounds play at the
                // projectile's position.
                MMSoundManagerSoundPlayEvent.Trigger(_hitAudio, MMSoundManager.MMSoundManagerTracks.Sfx,
                    target.transform.position, audioGroup: _audioGroupHit);
            }
        }

        private void PlayHitTerrain()
        {
            if (_hitTerrainAudio)
            {
                MMSoundManagerSoundPlayEvent.Trigger(_hitTerrainAudio, MMSoundManager.MMSoundManagerTracks.Sfx,
                    _projectile.transform.position, audioGroup: _audioGroupHitTerrain);
            }
        }

        private void PlayFinalCollision()
        {
            if (_finalCollisionAudio)
            {
                MMSoundManagerSoundPlayEvent.Trigger(_finalCollisionAudio, MMSoundManager.MMSoundManagerTracks.Sfx,
                    _projectile.transform.position, audioGroup: _audioGroupFinalCollision);
            }
        }
    }
}
