/*
 * Blinks the player sprite after each damage event, toggling the renderer every 80 ms of real time
 * while the player is invincible, alive and in a round, then leaves it visible.
 */
using System.Threading;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public class PlayerVisualsController : MonoBehaviour
    {
        [SerializeField]
        private SpriteRenderer _spriteRenderer;
        [SerializeField]
        private PlayerManager _playerManager;

        private void Start()
        {
            // The event is static, so OnDestroy removes the handler before this object goes away.
            PlayerHealthManager.OnDamageTaken += OnDamageTaken;
        }

        private void OnDestroy()
        {
            PlayerHealthManager.OnDamageTaken -= OnDamageTaken;
        }

        private void OnDamageTaken()
        {
            // destroyCancellationToken ends the blink loop if this object is destroyed.
            OnDamageTakenAsync(destroyCancellationToken).Forget();
        }

        private async UniTaskVoid OnDamageTakenAsync(CancellationToken cancellationToken = default)
        {
            while (!cancellationToken.IsCancellationRequested &&
                    _playerManager.PlayerHealthManager.IsInvincible &&
                    _playerManager.IsAlive && MMSingleton<RunManager>.Instance.RoundInProgress)
            {
                _spriteRenderer.enabled = !_spriteRenderer.enabled;
                // A realtime delay keeps the blink rate steady when timeScale changes.
                await UniTask.Delay(80, DelayType.Realtime, PlayerLoopTiming.Update, cancellationToken);
            }
            if (cancellationToken.IsCancellationRequested) return;

            // Makes the sprite end visible, whichever toggle state the loop stopped on.
            _spriteRenderer.enabled = true;
        }
    }
}
