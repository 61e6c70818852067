/*
 * Plays the spinning staff's extend and retract visuals in answer to the cooldown manager's fired
 * and duration-over events. When each visual finishes, it raises an event so the manager can
 * enable the weapon or end the cycle. Each visual is either an MMF_Player feedback awaited until
 * it completes, or an Animator trigger followed by a fixed wait. While the weapon behaviour is
 * active, Update spins the visuals at a rate scaled by the staff's hit rate.
 */
using UnityEngine;
using UnityEngine.Events;
using AYellowpaper.SerializedCollections;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;

namespace JalteRio.ChefKnight
{
    public class SpinningStaffVisualController : MonoBehaviour
    {
        [SerializeField] private SpinningStaffCooldownManager _manager;
        [SerializeField] private SpinningStaffWeaponBehavior _weaponBehavior;
        [SerializeField] private Transform _visuals;
        [SerializeField] private Animator _animator;
        
        [SerializeField] private MMF_Player _drawFeedback, _retractFeedback;
        [SerializeField] private float _extendAnimationTime;
        [SerializeField] private float _retractAnimationTime;
        [SerializeField] private bool _useFeedbackInsteadOfAnimation;
        [SerializeField] private AudioSource _loopingWhooshSound;

        [SerializeField] private Vector3 _baseRotationSpeed = new Vector3(0, 0, 360);
        [SerializeField] private float _percentOfAttackSpeedConvertedToRotationSpeed = 0.5f;
        
        private static readonly int Extend = Animator.StringToHash("Extend");
        private static readonly int Retract = Animator.StringToHash("Retract");
        
        public event UnityAction OnExtendComplete, OnRetractComplete;

        private void Start()
        {
            // Subscribes in Start and unsubscribes in OnDestroy, so manager events still reach
            // this component while it is disabled.
            _manager.OnStaffFired += OnFire;
            _manager.OnStaffDurationOver += OnRetract;
        }

        private void OnDisable()
        {
            _loopingWhooshSound.Stop();
        }

        private void OnDestroy()
        {
            _manager.OnStaffFired -= OnFire;
            _manager.OnStaffDurationOver -= OnRetract;
        }

        private void Update()
        {
            if (_weaponBehavior.isActiveAndEnabled)
            {
                // Example: a base of 360 degrees per second about Z, 4 hits per second and a
                // factor of 0.5 give 720 degrees per second.
                _visuals.Rotate(_baseRotationSpeed * (_weaponBehavior.DamageTicksPerSecond * 
                                                      _percentOfAttackSpeedConvertedToRotationSpeed * Time.deltaTime), Space.Self);
            }
        }

        private void OnFire()
        {
            ExtendStaffAnimation().Forget();
        }

        private void OnRetract()
        {
            RetractStaffAnimation().Forget();
        }

        private async UniTaskVoid ExtendStaffAnimation()
        {
            if (_useFeedbackInsteadOfAnimation)
            {
                await _drawFeedback.PlayFeedbacksUniTask();
            }
            else
            {
                _animator.SetTrigger(Extend);
                // The wait is tied to destroyCancellationToken, so destroying this object mid-wait
                // cancels the task and OnExtendComplete is not raised.
                await UniTask.WaitForSeconds(_extendAnimationTime, cancellationToken: destroyCancellationToken);
            }
            // The manager's ActivateWeapon listens here, so the staff deals no damage until this
            // point.
            OnExtendComplete?.Invoke();
        }

        private async UniTaskVoid RetractStaffAnimation()
        {
            if (_useFeedbackInsteadOfAnimation)
            {
                await _retractFeedback.PlayFeedbacksUniTask();
            }
            else
            {
                _animator.SetTrigger(Retract);
                await UniTask.WaitForSeconds(_retractAnimationTime, cancellationToken: destroyCancellationToken);
            }
            // The manager's OnRetractionComplete listens here; it clears the active flag so the
            // staff can become ready again.
            OnRetractComplete?.Invoke();
        }
    }
}
