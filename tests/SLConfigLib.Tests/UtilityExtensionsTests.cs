/*
 * Tests the Utility extensions: WaitWithTimeoutAsync on a TaskCompletionSource, RunAsync on a
 * Process, and the typed registry getters. The async cases each cover a normal result, a
 * TimeoutException when time runs out, and cancellation through the token. ThrowsAnyAsync also
 * accepts derived types such as TaskCanceledException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Tests
{
    public class UtilityExtensionsTests
    {
        [Fact]
        public async Task WaitWithTimeoutAsync_ResultTimeoutOrCancellation()
        {
            var answered = new TaskCompletionSource<int>();
            answered.SetResult(7);
            using (var cancellation = new CancellationTokenSource(100))
            {
                Assert.Equal(7, await answered.WaitWithTimeoutAsync(1000, CancellationToken.None));
                await Assert.ThrowsAsync<TimeoutException>(
                    () => new TaskCompletionSource<int>().WaitWithTimeoutAsync(100, CancellationToken.None));
                // The token cancels at 100 ms, long before the 5000 ms timeout, so cancellation
                // rather than a timeout must end the wait.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => new TaskCompletionSource<int>().WaitWithTimeoutAsync(5000, cancellation.Token));
            }
        }

        [Fact]
        public async Task RunAsync_RunsToTheEndOrKillsTheProcess()
        {
            using (var finished = Shell("exit 3"))
            using (var timedOut = Shell("sleep 30"))
            using (var cancelled = Shell("sleep 30"))
            using (var cancellation = new CancellationTokenSource(200))
            {
                // RunAsync starts the process itself, and an exit code of 3 is reported through
                // ExitCode rather than thrown.
                await finished.RunAsync(CancellationToken.None);
                await Assert.ThrowsAsync<TimeoutException>(() => timedOut.RunAsync(200, CancellationToken.None));
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.RunAsync(cancellation.Token));

                Assert.Equal(3, finished.ExitCode);
                // WaitForExit returning true within five seconds shows that the timed-out and
                // cancelled shells were ended rather than left running their 30-second sleeps.
                Assert.True(timedOut.WaitForExit(5000));
                Assert.True(cancelled.WaitForExit(5000));
            }
        }

        [Fact]
        public void GetStringAndBoolValue_NullForMissingOrOtherKind()
        {
            const string keyName = @"Software\SLConfigLibTests";
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(keyName))
                {
                    key.SetValue("Text", "value");
                    key.SetValue("On", 1, RegistryValueKind.DWord);
                    key.SetValue("Off", 0, RegistryValueKind.DWord);

                    Assert.Equal("value", key.GetStringValue("Text"));
                    // A DWORD value is not a string, so GetStringValue returns null. Likewise,
                    // GetBoolValue reads DWORD 1 and 0 as true and false, and returns null for a
                    // string value or a missing name.
                    Assert.Null(key.GetStringValue("On"));
                    Assert.Null(key.GetStringValue("Missing"));
                    Assert.True(key.GetBoolValue("On"));
                    Assert.False(key.GetBoolValue("Off"));
                    Assert.Null(key.GetBoolValue("Text"));
                    Assert.Null(key.GetBoolValue("Missing"));
                }
            }
            finally
            {
                // The false argument keeps the cleanup from throwing if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            }
        }

        private static Process Shell(string command)
        {
            // The command is wrapped in double quotes so that sh -c receives it as one argument,
            // so commands passed here must not contain double quotes.
            return new Process { StartInfo = new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false } };
        }
    }
}
