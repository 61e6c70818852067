using System;
using System.Threading;

namespace JalteRio.Utils.Extensions
{
    public static class CancellationTokenExtensions
    {
        // True when this call cancelled the source; a null, cancelled or disposed source is left as it is.
        public static bool TryCancel(this CancellationTokenSource source)
        {
            if (source == null)
                return false;

            try
            {
                if (source.IsCancellationRequested)
                    return false;

                // Callbacks registered on the source run inside Cancel; only
                // ObjectDisposedException is caught here.
                source.Cancel();
                return true;
            }
            catch (ObjectDisposedException)
            {
                // Cancel on a disposed source throws this, which counts as not cancelled.
                return false;
            }
        }

        // Cancels source when cancellationToken is cancelled, without capturing a closure.
        public static CancellationTokenRegistration LinkCancelNoAlloc(this CancellationToken cancellationToken, CancellationTokenSource source) =>
            cancellationToken.Register(static state => ((CancellationTokenSource)state).TryCancel(), source);
    }
}
