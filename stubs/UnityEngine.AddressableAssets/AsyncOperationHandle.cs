// Stand-in for UnityEngine.ResourceManagement.AsyncOperations (Unity Addressables / ResourceManager package): the handle of an operation that completes when it is made (Succeeded with its Result or Failed with its exception); a coroutine can yield it and UniTask can await it.
using System;
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public readonly struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal AsyncOperationHandle(TObject result)
        {
            Result = result;
            Status = AsyncOperationStatus.Succeeded;
            OperationException = null;
        }

        internal AsyncOperationHandle(Exception exception)
        {
            Result = default;
            Status = AsyncOperationStatus.Failed;
            OperationException = exception;
        }

        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public Exception OperationException { get; }
        public bool IsDone => Status != AsyncOperationStatus.None;

        public TObject WaitForCompletion() => Result;

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}
