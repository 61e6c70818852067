using System;
using System.Threading;

namespace JalteRio.Utils.Extensions
{
    public static class CancellationTokenExtensions
    {
        /// <summary>Cancels the source unless it is null, already cancelled or disposed; true when this call cancelled it.</summary>
        public static bool TryCancel(this CancellationTokenSource source)
        {
            if (source == null)
                return false;

            try
            {
                if (source.IsCancellationRequested)
                    return false;

                source.Cancel();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>Cancels source when cancellationToken is cancelled, without capturing a closure or the execution context.</summary>
        public static CancellationTokenRegistration LinkCancelNoAlloc(this CancellationToken cancellationToken, CancellationTokenSource source) =>
            cancellationToken.UnsafeRegister(static state => ((CancellationTokenSource)state).TryCancel(), source);
    }
}
