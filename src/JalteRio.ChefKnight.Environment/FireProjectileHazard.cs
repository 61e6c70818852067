/*
 * Fires a pooled hazard projectile from this object's position toward the mouse direction,
 * optionally after showing a telegraph VFX and waiting. It can fire on enable using the run
 * manager's level-over token. FireProjectile stops early if the telegraph wait is cancelled, if
 * the round or spawner conditions fail, or if spawning returns null. The secondary flag switches
 * both the spawn call and the telegraph source.
 */
using System.Threading;
using JalteRio.ChefKnight.Pool;
using JalteRio.ChefKnight.Visuals;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace JalteRio.ChefKnight.Environment {
    public partial class FireProjectileHazard : MonoBehaviour {
        [SerializeField] private float _velocity = 5f;
        [SerializeField] private bool _useTelegraph = true;
        [SerializeField] private Hazard _projectile = default;
        /// <summary>
        /// When true, both SpawnSecondaryHazard and SecondaryTelegraph are used; the telegraph path
        /// casts HazardSpawner.Instance to HazardSpawnerHybrid.
        /// </summary>
        [SerializeField] private bool _isSecondaryHazard = false;
        [SerializeField] private bool _fireOnEnable = false;
        [SerializeField, Min(0f)] private float _telegraphDuration = 0.5f;

        private void OnEnable() {
            if (_fireOnEnable) {
                // Started without awaiting; Forget lets it run in the background.
                FireProjectile(GetDungeonCancellationToken()).Forget();
            }
        }

        public async UniTask FireProjectile(CancellationToken cancellationToken = default) {
            if (_useTelegraph) {
                var telegraphFinished = await SpawnMarkerTelegraph(cancellationToken);
                if (!telegraphFinished) {
                    return;
                }
            }

            // Read after the telegraph delay, so the aim follows the mouse at the moment of
            // firing.
            var targetDir = DirectionHelper.GetMouseDirection(transform.position);
            // Checked after the delay, so a round that ends during the telegraph prevents the
            // spawn.
            if (CanFire()) {
                var spawnedProjectile = _isSecondaryHazard
                    ? HazardSpawner.Instance.SpawnSecondaryHazard(_projectile, transform, transform.position)
                    : HazardSpawner.Instance.SpawnHazard(_projectile, transform, transform.position);

                if (spawnedProjectile == null) {
                    return;
                }

                var spawnedHazard = spawnedProjectile.GetComponent<Hazard>();
                // Flight uses the level-over token rather than the caller's, so the projectile's
                // lifetime is tied to the level.
                spawnedHazard?.Fire(targetDir, _velocity, GetDungeonCancellationToken(), -1);
            }
        }

        // Shows the biome's hazard telegraph where the projectile will emerge; false when cancelled before the telegraph ends.
        private async UniTask<bool> SpawnMarkerTelegraph(CancellationToken cancellationToken) {
            VFX telegraph = _isSecondaryHazard
                ? ((HazardSpawnerHybrid)HazardSpawner.Instance).SecondaryTelegraph
                : HazardSpawner.Instance.Telegraph;
            if (telegraph) {
                VFXPool.Instance[telegraph].Get(transform.position);
            }

            // SuppressCancellationThrow yields true on cancellation instead of throwing; the
            // negation makes true mean that the wait finished.
            return !await UniTask.WaitForSeconds(_telegraphDuration, cancellationToken: cancellationToken).SuppressCancellationThrow();
        }

        private static CancellationToken GetDungeonCancellationToken() {
            // Without a RunManager the default token is returned, which never cancels.
            return RunManager.HasInstance ? RunManager.Instance.LevelOverCancellationToken : default;
        }

        private static bool CanFire() {
            // Unity object truth tests confirm that both singletons exist.
            return RunManager.HasInstance
                   && RunManager.Instance.RoundInProgress
                   && !RunManager.Instance.IsExitingDungeon
                   && HazardSpawner.Instance
                   && LevelBorder.Instance;
        }
    }
}
