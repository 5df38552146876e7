/*
 * Exercises RabbitMQConfig against the broker key under LocalMachine. One test writes a tool path
 * and service name into that key and runs commands through the tool. One test runs with no key and
 * expects the defaults. One test round-trips a TLS configuration through a temporary file. Dispose
 * removes the key after every test, so a key written by one test cannot leak into the no-key test.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.MessageObjects;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Tests
{
    /// <summary>
    /// Sets the broker's registry key in Mono's registry, runs the stand-in configuration tool against the local broker.
    /// </summary>
    public sealed class RabbitMQConfigTests : IDisposable
    {
        private const string BrokerKeyName = @"Software\National Instruments\Skyline\MessageBroker\CurrentVersion";

        public void Dispose()
        {
            // The false argument makes the delete do nothing when the key was never created, which
            // is the case for the tests that don't call SetBrokerKey.
            Registry.LocalMachine.DeleteSubKeyTree(BrokerKeyName, false);
        }

        [Fact]
        public async Task RunRabbitMQConfigAsync_ToolFromTheRegistry_ReachesTheBroker()
        {
            // The key is written before RabbitMQConfig is constructed, and the test then expects
            // the key's service name rather than the default.
            SetBrokerKey();
            var config = new RabbitMQConfig();

            await config.RunRabbitMQConfigAsync("list_vhosts", CancellationToken.None);
            // Deleting a vhost that does not exist is expected to make the tool exit with a
            // nonzero code. That surfaces as the exit-code message, unlike the launch failure
            // checked in the no-key test.
            var refused = await Assert.ThrowsAsync<SkylineException>(
                () => config.RunRabbitMQConfigAsync("delete_vhost no_such_vhost", CancellationToken.None));

            Assert.Equal("RabbitMQTest", config.ServiceName);
            Assert.StartsWith("The RabbitMQ configuration tool failed with exit code ", refused.Message);
        }

        [Fact]
        public async Task RabbitMQConfig_NoRegistryKey_UsesTheDefaults()
        {
            var config = new RabbitMQConfig();

            // With no key, the call is expected to fail with the "Unable to run" message rather
            // than an exit code, and ServiceName falls back to "RabbitMQ".
            var ex = await Assert.ThrowsAsync<SkylineException>(
                () => config.RunRabbitMQConfigAsync("list_vhosts", CancellationToken.None));

            Assert.Equal("RabbitMQ", config.ServiceName);
            Assert.StartsWith("Unable to run the RabbitMQ configuration tool: ", ex.Message);
        }

        [Fact]
        public async Task TlsConfiguration_WrittenAndReadBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string file = Path.Combine(folder, "tls", "config.json");
            var config = new RabbitMQConfig();
            try
            {
                // Reading before the file or its tls folder exists is expected to return a
                // configuration with Enabled false rather than throw. The write that follows must
                // create the missing tls folder itself.
                var missing = config.ReadTlsConfiguration(file);
                await config.WriteTlsConfigurationAsync(new TlsConfiguration { Enabled = true, CertificatePath = "/certs/broker.pem" }, file);
                var read = config.ReadTlsConfiguration(file);

                Assert.False(missing.Enabled);
                Assert.True(read.Enabled);
                Assert.Equal("/certs/broker.pem", read.CertificatePath);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void SetBrokerKey()
        {
            string tool = AppDomain.CurrentDomain.BaseDirectory;
            // Walks upward from the test output directory until it finds a folder holding
            // stubs/rabbitmqconfig. The loop stops only when that file is found.
            while (!File.Exists(Path.Combine(tool, "stubs", "rabbitmqconfig")))
            {
                // BaseDirectory ends with a separator, so it is trimmed first; otherwise
                // GetDirectoryName would return the same folder. For example, "/a/b/bin/" becomes
                // "/a/b/bin" and then "/a/b".
                tool = Path.GetDirectoryName(tool.TrimEnd(Path.DirectorySeparatorChar));
            }
            using (var key = Registry.LocalMachine.CreateSubKey(BrokerKeyName))
            {
                key.SetValue("ConfigurationCmdPath", Path.Combine(tool, "stubs", "rabbitmqconfig"));
                key.SetValue("ServiceName", "RabbitMQTest");
            }
        }
    }
}
