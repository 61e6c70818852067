// Stand-in for Cysharp UniTask's async method builders (Cysharp.Threading.Tasks.CompilerServices) behind `async UniTask`, `async UniTask<T>` and `async UniTaskVoid`.
using System;
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks.CompilerServices
{
    // Holds the boxed state machine so that every resumption runs the same copy.
    internal sealed class StateMachineBox<TStateMachine> where TStateMachine : IAsyncStateMachine
    {
        public TStateMachine stateMachine;
        public void Run() => stateMachine.MoveNext();
    }

    internal static class Builder
    {
        // The builder lives inside the state machine, so its fields are set before the machine is copied into the box.
        internal static Action Box<TStateMachine>(ref Action moveNext, ref TStateMachine stateMachine)
            where TStateMachine : IAsyncStateMachine
        {
            if (moveNext != null) return moveNext;
            // Here a new box is allocated for each async call that awaits; UniTask's own builders
            // take their runner objects from a pool instead.
            var box = new StateMachineBox<TStateMachine>();
            moveNext = box.Run;
            box.stateMachine = stateMachine;
            return moveNext;
        }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        Promise promise;
        Action moveNext;

        public static AsyncUniTaskMethodBuilder Create() => default;
        public UniTask Task => new UniTask(promise);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => promise?.TrySetResult();
        public void SetException(Exception exception) => (promise ??= new Promise()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise();
            awaiter.OnCompleted(Builder.Box(ref moveNext, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise();
            awaiter.UnsafeOnCompleted(Builder.Box(ref moveNext, ref stateMachine));
        }
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        Promise<T> promise;
        Action moveNext;
        T result;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;
        public UniTask<T> Task => promise != null ? new UniTask<T>(promise) : new UniTask<T>(result);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        public void SetResult(T value)
        {
            if (promise != null) promise.TrySetResult(value);
            else result = value;
        }

        public void SetException(Exception exception) => (promise ??= new Promise<T>()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise<T>();
            awaiter.OnCompleted(Builder.Box(ref moveNext, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise<T>();
            awaiter.UnsafeOnCompleted(Builder.Box(ref moveNext, ref stateMachine));
        }
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        Action moveNext;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }

        // A fire-and-forget method logs its failure; a cancellation ends it quietly.
        public void SetException(Exception exception)
        {
            // This stub logs directly; UniTask instead hands the exception to
            // UniTaskScheduler.PublishUnobservedTaskException, whose event and cancellation
            // handling can be configured.
            if (exception is not OperationCanceledException) UnityEngine.Debug.LogException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(Builder.Box(ref moveNext, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(Builder.Box(ref moveNext, ref stateMachine));
    }
}
