namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Nito.AsyncEx;

    /// <summary>
    /// This class contains extensions that augment the capabilities of
    /// <see cref="T:System.Diagnostics.Process"/>.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// An extension method to asynchronously run a process as a Task.
        /// </summary>
        /// <param name="process"> Process to run. </param>
        /// <param name="token">
        /// A cancellation token which can be used to cancel the task.  Only
        /// applies to running the process, not the task itself.
        /// </param>
        public static Task RunAsync(
            this Process process,
            CancellationToken token)
        {
            // Timeout.Infinite (-1) selects the branch that waits only on the token.
            return RunAsync(process, Timeout.Infinite, token);
        }

        /// <summary>
        /// An extension method to asynchronously run a process as a Task with a timeout.
        /// </summary>
        /// <param name="process"> Process to run. </param>
        /// <param name="timeout"> A timeout in milliseconds to wait before it returns an exception. </param>
        /// <param name="token">
        /// A cancellation token which can be used to cancel the task.  Only
        /// applies to running the process, not the task itself.
        /// </param>
        public static async Task RunAsync(
            this Process process,
            int timeout,
            CancellationToken token)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Exited is raised only when EnableRaisingEvents is true. It is set before Start so
            // that a process that exits at once still completes the task.
            process.EnableRaisingEvents = true;
            EventHandler exited = (s, e) => { tcs.TrySetResult(true); };
            process.Exited += exited;
            try
            {
                // A Start failure, such as a missing executable, is outside the inner try. It
                // propagates without Kill, and the finally still detaches the handler.
                process.Start();
                try
                {
                    if (timeout == Timeout.Infinite)
                    {
                        await tcs.Task.WaitAsync(token).ConfigureAwait(false);
                    }
                    else
                    {
                        await tcs.WaitWithTimeoutAsync(timeout, token).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // On timeout, cancellation or any wait failure, the process is killed before
                    // rethrowing so it does not outlive the task.
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)  // this can happen if the process has already exited.  ignore it.
                    {
                    }
                    catch (Win32Exception)  // this can happen if the process has already exited.  ignore it.
                    {
                    }
                    throw;
                }
            }
            finally
            {
                // The handler is detached on every path so the Process instance no longer
                // completes this task source.
                process.Exited -= exited;
            }
        }
    }
}
