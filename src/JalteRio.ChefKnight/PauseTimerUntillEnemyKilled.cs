/*
 * On a save with no previous attempts, freezes the run timer at the first run start until the
 * first kill. It then restores the base timer and removes itself.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using MoreMountains.Tools;
using JalteRio.ChefKnight.IO;
namespace JalteRio.ChefKnight
{
    public class PauseTimerUntillEnemyKilled : MonoBehaviour {
        void Awake()
        {
            // Players with earlier attempts never get the frozen timer.
            if (SaveDataHandler.Instance.data.amountOfAttempts > 0) Destroy(this);
        }
        void OnEnable() => RunManager.OnRunStarted += RoundStarted;

        void OnDisable() => RunManager.OnRunStarted -= RoundStarted;

        void RoundStarted()
        {
            // Unsubscribing here means only the first run start triggers the pause.
            RunManager.OnRunStarted -= RoundStarted;
            PauseTimerUntillFirstKill(MMSingleton<GameManager>.Instance.GameplayScreenClosedCancellationToken).Forget();
        }

        async UniTaskVoid PauseTimerUntillFirstKill(CancellationToken cancellationToken)
        {
            MMSingleton<RunManager>.Instance.remainingTime = float.PositiveInfinity;
            // Checked every Update frame until the kill score leaves zero.
            await UniTask.WaitWhile(MMSingleton<RunManager>.Instance, rm => rm.currentKillScore == 0, PlayerLoopTiming.Update, cancellationToken, false);
            MMSingleton<RunManager>.Instance.remainingTime = MMSingleton<RunManager>.Instance.baseTimerSeconds;
            Destroy(this);
        }
    }
}
