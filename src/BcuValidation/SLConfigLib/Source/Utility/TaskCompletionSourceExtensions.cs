/*
 * Awaits a completion source with both a caller token and a timeout, turning expiry into
 * TimeoutException while a caller cancellation stays a cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    public static class TaskCompletionSourceExtensions
    {
        public static async Task<TResult> WaitWithTimeoutAsync<TResult>(this
            TaskCompletionSource<TResult> completionSource, 
            int timeout, 
            CancellationToken token)
        {
            try
            {
                // The timeout is in milliseconds; -1 waits indefinitely.
                using (var timeoutSource = new CancellationTokenSource(timeout))
                {
                    var timeoutToken = timeoutSource.Token;
                    using (token.Register(() => completionSource.TrySetCanceled(token)))
                    using (timeoutToken.Register(() => completionSource.TrySetCanceled(timeoutToken)))
                    {
                        return await completionSource.Task.ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new TimeoutException();
            }
        }
    }

}
