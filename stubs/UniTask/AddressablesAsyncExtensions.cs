// Stand-in for Cysharp UniTask's Addressables bridge (Cysharp.Threading.Tasks.AddressablesAsyncExtensions): awaits an AsyncOperationHandle<T> as UniTask<T>.
using System.Threading;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public static class AddressablesAsyncExtensions
    {
        // Gives the handle's Result once it is done; a failed operation throws its exception.
        public static async UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!handle.IsDone) await UniTask.WaitUntil(handle, h => h.IsDone, cancellationToken: cancellationToken);
            if (handle.Status == AsyncOperationStatus.Failed) throw handle.OperationException;
            return handle.Result;
        }
    }
}
