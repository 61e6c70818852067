/*
 * Each time the object is enabled, it turns off the listed behaviours, then scales the transform
 * from zero to one over the set duration. When the tween finishes, it turns them back on.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class EnemySpawnSequence : MonoBehaviour
    {
        [SerializeField] private float _sequenceDuration = 1f;
        [SerializeField] private Behaviour[] _disableUntilSequenceComplete;

        [SerializeField] private Ease _scaleEase;

        private void OnEnable()
        {
            Array.ForEach(_disableUntilSequenceComplete, b => b.enabled = false);
            // The tween is tied to the destroy token, so disabling the object does not cancel it.
            SpawnSequence(destroyCancellationToken).Forget();
        }

        private async UniTaskVoid SpawnSequence(System.Threading.CancellationToken cancellationToken)
        {
            // We assume that the scale is always 1
            await LMotion.Create(Vector3.zero, Vector3.one, _sequenceDuration)
                .WithEase(_scaleEase)
                .BindToLocalScale(transform)
                .ToUniTask(cancellationToken);
            // The behaviours are turned back on only after the tween has completed.
            Array.ForEach(_disableUntilSequenceComplete, b => b.enabled = true);
        }
    }
}
