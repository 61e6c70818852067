/*
 * After each shot from the sibling plate, disables the plate for _cooldown seconds while a
 * feedback plays, then resumes that feedback and re-enables the plate.
 */
using System.Threading;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Environment
{
    [RequireComponent(typeof(PressurePlate))]
    public class PressurePlateCooldown : MonoBehaviour
    {
        [SerializeField] 
        private PressurePlate _pressurePlate;
        
        [SerializeField]
        private float _cooldown = 5;
        
        [SerializeField]
        private MMF_Player _mmfCooldownFeedback;
        
        private Color _defaultColor;

        private void OnEnable()
        {
            _pressurePlate.ProjectileFired += OnProjectileFired;
        }

        private void OnDisable()
        {
            _pressurePlate.ProjectileFired -= OnProjectileFired;
            // Re-enabling here keeps the plate from being left off when this component is disabled
            // in the middle of a cooldown.
            _pressurePlate.enabled = true;
        }

        private void OnProjectileFired()
        {
            CooldownAsync(MMSingleton<RunManager>.Instance.LevelOverCancellationToken).Forget();
        }

        private async UniTask CooldownAsync(CancellationToken cancellationToken = default)
        {
            _pressurePlate.enabled = false;
            _mmfCooldownFeedback.PlayFeedbacks();
            // If the level-over token is cancelled, the await ends by cancellation and the lines
            // after it don't run. The plate then stays disabled until OnDisable.
            await UniTask.WaitForSeconds(_cooldown, cancellationToken: cancellationToken);
            await _mmfCooldownFeedback.ResumeFeedbacksUniTask();
            _pressurePlate.enabled = true;
        }
    }
}
