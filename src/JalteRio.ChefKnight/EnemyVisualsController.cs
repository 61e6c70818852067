/*
 * When an enemy is about to die, fires the animator's AboutToDie trigger and tweens the enemy away
 * from the player; on death or dungeon cleanup it resets the animator to its defaults. The
 * knock-back handle is cancelled on disable, on cleanup and before each new knock-back, so a stale
 * tween does not keep moving the transform.
 */
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class EnemyVisualsController : BindDamageableFeedbacks
    {
        /// <summary>
        /// Hashed once; the animator controller needs a trigger named AboutToDie.
        /// </summary>
        private static readonly int AboutToDie = Animator.StringToHash(nameof(AboutToDie));

        [SerializeField] private BasicEnemy _enemy;
        [SerializeField] private Animator _animator;

        [Header("Death Animation")]
        [SerializeField] private float _deathKnockBackForce = 10f;
        [SerializeField] private float _deathKnockBackDuration = 0.1f;
        [SerializeField] private AnimationCurve _deathKnockBackCurve = AnimationCurve.Linear(0, 0, 1, 1);

        private MotionHandle _deathKnockBackMotion;

        private void OnDisable()
        {
            _deathKnockBackMotion.TryCancel();
        }

        public override void ResetVisualStateForDungeonCleanup()
        {
            _deathKnockBackMotion.TryCancel();
            base.ResetVisualStateForDungeonCleanup();
            ResetAnimator();
        }

        protected override void OnAboutToDie()
        {
            base.OnAboutToDie();
            if (_animator)
            {
                _animator.SetTrigger(AboutToDie);
            }
            DeathKnockBack();
        }

        private void DeathKnockBack()
        {
            // If the enemy sits exactly on the player, Normalize gives a zero vector and there is
            // no knock-back.
            Vector2 directionFromPlayer = transform.position - MMSingleton<PlayerManager>.Instance.transform.position;
            directionFromPlayer.Normalize();
            // The offset length equals _deathKnockBackForce in world units, for example 10 with
            // the default, covered in _deathKnockBackDuration seconds.
            var delta = directionFromPlayer * _deathKnockBackForce;
            Vector3 targetPosition = (Vector2)transform.position + delta;
            _deathKnockBackMotion.TryCancel();
            _deathKnockBackMotion = LMotion.Create(_enemy.transform.position, targetPosition, _deathKnockBackDuration)
                .WithEase(_deathKnockBackCurve)
                .BindToPosition(_enemy.transform);
        }

        protected override void OnDeath(IKillable killable)
        {
            base.OnDeath(killable);
            ResetAnimator();
        }

        private void ResetAnimator()
        {
            if (!_animator)
                return;

            // Rebind returns animated properties and parameters to their defaults; Update(0)
            // applies that state at once, but only while the animator's object is active in the
            // hierarchy.
            _animator.Rebind();
            if (_animator.gameObject.activeInHierarchy)
            {
                _animator.Update(0f);
            }
        }
    }
}
