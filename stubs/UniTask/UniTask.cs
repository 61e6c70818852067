// Stand-in for Cysharp UniTask (Cysharp.Threading.Tasks): the awaitable UniTask / UniTask<T> / UniTaskVoid structs, their status and UniTaskCompletionSource.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending, Succeeded, Faulted, Canceled }

    // Completion state shared by every awaiter of one task; continuations run synchronously on completion.
    internal class Promise
    {
        internal UniTaskStatus status;
        internal Exception error;
        Action continuation;

        internal bool TryComplete(UniTaskStatus s, Exception e)
        {
            if (status != UniTaskStatus.Pending) return false;
            status = s;
            error = e;
            var c = continuation;
            continuation = null;
            c?.Invoke();
            return true;
        }

        internal bool TrySetResult() => TryComplete(UniTaskStatus.Succeeded, null);
        internal bool TrySetCanceled(CancellationToken token) => TryComplete(UniTaskStatus.Canceled, new OperationCanceledException(token));
        internal bool TrySetException(Exception e) =>
            e is OperationCanceledException ? TryComplete(UniTaskStatus.Canceled, e) : TryComplete(UniTaskStatus.Faulted, e);

        internal void OnCompleted(Action c)
        {
            if (status == UniTaskStatus.Pending) continuation += c;
            else c();
        }

        internal void ThrowIfFailed()
        {
            if (status == UniTaskStatus.Pending) throw new InvalidOperationException("UniTask is not completed.");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        internal void LogIfFaulted()
        {
            if (status == UniTaskStatus.Faulted) UnityEngine.Debug.LogException(error);
        }
    }

    internal sealed class Promise<T> : Promise
    {
        internal T result;
        internal bool TrySetResult(T value)
        {
            if (status != UniTaskStatus.Pending) return false;
            result = value;
            return TrySetResult();
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly Promise promise;
        internal UniTask(Promise promise) => this.promise = promise;

        public UniTaskStatus Status => promise?.status ?? UniTaskStatus.Succeeded;
        public Awaiter GetAwaiter() => new Awaiter(promise);

        // Promises here accept any number of awaiters, so preserving is the task itself.
        public UniTask Preserve() => this;

        public UniTask<bool> SuppressCancellationThrow()
        {
            if (promise == null) return new UniTask<bool>(false);
            var p = new Promise<bool>();
            var source = promise;
            source.OnCompleted(() =>
            {
                if (source.status == UniTaskStatus.Canceled) p.TrySetResult(true);
                else if (source.status == UniTaskStatus.Faulted) p.TrySetException(source.error);
                else p.TrySetResult(false);
            });
            return new UniTask<bool>(p);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Promise promise;
            internal Awaiter(Promise promise) => this.promise = promise;
            public bool IsCompleted => promise == null || promise.status != UniTaskStatus.Pending;
            public void GetResult() => promise?.ThrowIfFailed();
            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation)
            {
                if (promise == null) continuation();
                else promise.OnCompleted(continuation);
            }
        }
    }

    /// <summary>
    /// Unlike UniTask's, this stub's UniTask&lt;T&gt; has no Status, Preserve or
    /// SuppressCancellationThrow.
    /// </summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Promise<T> promise;
        readonly T result;
        internal UniTask(Promise<T> promise) { this.promise = promise; result = default; }
        internal UniTask(T result) { promise = null; this.result = result; }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask<T> task;
            internal Awaiter(UniTask<T> task) => this.task = task;
            public bool IsCompleted => task.promise == null || task.promise.status != UniTaskStatus.Pending;
            public T GetResult()
            {
                if (task.promise == null) return task.result;
                task.promise.ThrowIfFailed();
                return task.promise.result;
            }
            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation)
            {
                if (task.promise == null) continuation();
                else task.promise.OnCompleted(continuation);
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        // An async UniTaskVoid method already runs on its own and logs its exceptions.
        public void Forget() { }
    }

    /// <summary>
    /// This stub has no TrySetException, which UniTask's completion source offers.
    /// </summary>
    public class UniTaskCompletionSource
    {
        readonly Promise promise = new Promise();
        public UniTask Task => new UniTask(promise);
        public bool TrySetResult() => promise.TrySetResult();
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => promise.TrySetCanceled(cancellationToken);
    }
}
