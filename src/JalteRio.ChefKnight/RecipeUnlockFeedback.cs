/*
 * Pickup that unlocks the next recipe when the player touches it, playing a spawn feedback on
 * enable and a pickup feedback before destroying itself. OnTriggerEnter2D filters the contact.
 * Claim then performs the unlock, disables the collider, awaits the pickup feedback and destroys
 * the object. The _claimed flag spans both steps, so overlapping contacts unlock only once.
 */
using System;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.UI;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(Collider2D))]
    public sealed class RecipeUnlockFeedback : MonoBehaviour
    {
        [SerializeField]
        private LayerMask _playerLayer;

        [SerializeField]
        private MMF_Player _onSpawn;

        [SerializeField]
        private MMF_Player _onPickUp;

        [SerializeField]
        private Collider2D _collider;

        private bool _claimed;

        /// <summary>
        /// Reset and OnValidate fill the collider reference from this object while editing.
        /// </summary>
        private void Reset()
        {
            _collider = GetComponent<Collider2D>();
        }

        private void OnValidate()
        {
            if (!_collider)
            {
                _collider = GetComponent<Collider2D>();
            }
        }

        private void OnEnable()
        {
            _claimed = false;
            if (_collider)
            {
                _collider.enabled = true;
            }
            if (_onSpawn)
            {
                _onSpawn.PlayFeedbacks();
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!enabled || _claimed || !_playerLayer.Contains(other.gameObject.layer))
            {
                return;
            }

            // With a PlayerManager present, only its exact collider counts; without one, the layer
            // check alone decides.
            if (MMSingleton<PlayerManager>.Instance && other != MMSingleton<PlayerManager>.Instance.Collider)
            {
                return;
            }

            Claim().Forget();
        }

        private async UniTaskVoid Claim()
        {
            if (_claimed)
            {
                return;
            }

            // The flag is set before any await, so further contacts during the feedback return
            // early. It is reverted below if the unlock fails, so a later contact can retry.
            _claimed = true;

            if (!MMSingleton<KitchenManager>.HasInstance || !MMSingleton<KitchenManager>.Instance.TryUnlockNextRecipe(out _))
            {
                _claimed = false;
                return;
            }

            if (RecipeUnlockTextSpawner.Instance)
            {
                RecipeUnlockTextSpawner.Instance.ShowAbovePlayer();
            }

            if (_collider)
            {
                _collider.enabled = false;
            }

            if (_onPickUp)
            {
                // Cancellation on destroy is swallowed, and the check that follows skips Destroy
                // when the object is already gone.
                await _onPickUp.PlayFeedbacksUniTask(PlayerLoopTiming.Update).AttachExternalCancellation(destroyCancellationToken).SuppressCancellationThrow();
            }

            if (this)
            {
                Destroy(gameObject);
            }
        }
    }
}
