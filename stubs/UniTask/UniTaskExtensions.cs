// Stand-in for Cysharp UniTask's extensions (UniTaskExtensions, CancellationTokenExtensions, CancellationTokenSourceExtensions, UniTaskCancellationExtensions): Forget, AttachExternalCancellation, tuple await, token helpers.
using System;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        // Runs on without an awaiter; a failure is logged, a cancellation is swallowed.
        public static void Forget(this UniTask task)
        {
            var p = task.promise;
            p?.OnCompleted(p.LogIfFaulted);
        }

        public static UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken)
        {
            var source = task.promise;
            if (!cancellationToken.CanBeCanceled || source == null || source.status != UniTaskStatus.Pending) return task;
            if (cancellationToken.IsCancellationRequested) return UniTask.FromCanceled(cancellationToken);
            var p = new Promise();
            var registration = cancellationToken.Register(() => p.TrySetCanceled(cancellationToken));
            source.OnCompleted(() =>
            {
                registration.Dispose();
                p.TryComplete(source.status, source.error);
            });
            return new UniTask(p);
        }

        public static UniTask.Awaiter GetAwaiter(this (UniTask, UniTask) tasks) => UniTask.WhenAll(tasks.Item1, tasks.Item2).GetAwaiter();

        public static UniTask.Awaiter GetAwaiter(this (UniTask, UniTask, UniTask) tasks) => UniTask.WhenAll(tasks.Item1, tasks.Item2, tasks.Item3).GetAwaiter();

        public static UniTask.Awaiter GetAwaiter(this (UniTask, UniTask, UniTask, UniTask, UniTask, UniTask) tasks)
            => UniTask.WhenAll(tasks.Item1, tasks.Item2, tasks.Item3, tasks.Item4, tasks.Item5, tasks.Item6).GetAwaiter();
    }

    public static class CancellationTokenExtensions
    {
        // A token that is canceled once the task has ended in any way.
        public static CancellationToken ToCancellationToken(this UniTask task)
        {
            var p = task.promise;
            if (p == null || p.status != UniTaskStatus.Pending) return new CancellationToken(true);
            var cts = new CancellationTokenSource();
            p.OnCompleted(cts.Cancel);
            return cts.Token;
        }

        public static CancellationTokenRegistration RegisterWithoutCaptureExecutionContext(this CancellationToken cancellationToken, Action<object> callback, object state)
            => cancellationToken.UnsafeRegister(callback, state);
    }

    /// <summary>
    /// This stub holds none of UniTask's public methods for token sources, such as CancelAfterSlim.
    /// </summary>
    public static class CancellationTokenSourceExtensions
    {
        // Read by the game through reflection (JalteRio.ChefKnight.UniTaskExtensions) to cancel a linked source.
        static readonly Action<object> CancelCancellationTokenSourceStateDelegate = state => ((CancellationTokenSource)state).Cancel();
    }

    public static class UniTaskCancellationExtensions
    {
        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour monoBehaviour) => monoBehaviour.destroyCancellationToken;
    }
}
