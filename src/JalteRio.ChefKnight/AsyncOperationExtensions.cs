/*
 * Awaits an AsyncOperation until it is done or its progress reaches the given threshold, yielding
 * once per frame at the chosen timing; it returns at once if either holds already.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public static class AsyncOperationExtensions
    {
	    public static async UniTask WaitForProgress(this AsyncOperation op, float progress, PlayerLoopTiming timing = PlayerLoopTiming.Update, System.Threading.CancellationToken cancellationToken = default )
	    {
		    while (!op.isDone && op.progress < progress)
		    {
				await UniTask.Yield(timing, cancellationToken);
			}
	    }

    }
}
