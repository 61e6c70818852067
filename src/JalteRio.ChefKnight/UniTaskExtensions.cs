/*
 * Extension helpers for UniTask cancellation. GetCancellationTokenSource lazily creates a
 * CancellationTokenSource on a MonoBehaviour. It ties the source to the behaviour's destroy token
 * through LinkCancelNoAlloc, which registers a delegate fetched once by reflection.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    // https://tech-blog.cygames.co.jp/entry/2020/04/17/190000
    public static class UniTaskExtensions
    {
        // https://github.com/Cysharp/UniTask/blob/master/src/UniTask/Linq/Utils/CancellationTokenSourceExtensions.cs
        static readonly Action<object> CancelCancellationTokenSourceStateDelegate =
            typeof(CancellationTokenSourceExtensions)
                .GetField("CancelCancellationTokenSourceStateDelegate", BindingFlags.Static | BindingFlags.NonPublic)
                .GetValue(null) as Action<object>;

        // Prevents CCE from running when source is already Disposed Or Cancelled
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static CancellationTokenRegistration LinkCancelNoAlloc(this CancellationToken cancellationToken,
            CancellationTokenSource source)
        {
            // The delegate is invoked with source as its state object when cancellationToken is
            // cancelled, and the execution context is not captured for the callback.
            return cancellationToken.RegisterWithoutCaptureExecutionContext(
                CancelCancellationTokenSourceStateDelegate, source);
        }

        /// <summary>
        /// Caller owns the storage through ref. Repeated calls return the same token until that
        /// source is cancelled, and the next call after that replaces it.
        /// </summary>
        public static CancellationToken GetCancellationTokenSource(this MonoBehaviour monoBehaviour,
            ref CancellationTokenSource source)
        {
            // A null source fails the property pattern, so the first call falls through and
            // creates one.
            if (source is { IsCancellationRequested: false }) return source.Token;

            source = new CancellationTokenSource();
            // Destroying the MonoBehaviour then invokes the delegate on the new source.
            monoBehaviour.destroyCancellationToken.LinkCancelNoAlloc(source);
            return source.Token;
        }
    }
}
