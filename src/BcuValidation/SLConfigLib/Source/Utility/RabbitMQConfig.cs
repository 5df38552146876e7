using System;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Security;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Win32;

    using MessageBus;
    using MessageBus.MessageObjects;

    using Newtonsoft.Json;

    using SkylineUtilities;

    /// <summary>
    /// Methods used when configuration the RabbitMQ Service.
    /// </summary>
    public sealed class RabbitMQConfig
    {
        /// <summary>
        /// The configuration path for the RabbitMQ configuration service.
        /// </summary>
        private readonly string _rabbitMQConfigPath;

        /// <summary>
        /// Time to wait for the RabbitMQ configuration process to exit in milliseconds.
        /// </summary>
        private const int RabbitMQConfigTimeout = 60000;

        /// <summary>
        /// The name of the registry key where the we install RabbitMQ config path.
        /// </summary>
        private const string RegistryKeyName = @"Software\National Instruments\Skyline\MessageBroker\CurrentVersion";

        /// <summary>
        /// The registry path name to the configurationcmd.exe executable.
        /// </summary>
        private const string ConfigurationCmdPathName = "ConfigurationCmdPath";

        /// <summary>
        /// The registry value for the Windows service name.
        /// </summary>
        private const string WindowsServiceValueName = "ServiceName";

        /// <summary>
        /// Initializes a new instance of the <see cref="RabbitMQConfig" /> class.
        /// </summary>
        public RabbitMQConfig()
        {
            // Registry failures are swallowed; the defaults below then apply.
            try
            {
                // Registry64 reads the 64-bit view even when this code runs as a 32-bit process.
                using (var environmentRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = environmentRegKey.OpenSubKey(RegistryKeyName))
                {
                    // key is null when the subkey is absent. GetStringValue returns null for a
                    // value that is missing or not a string.
                    _rabbitMQConfigPath = key?.GetStringValue(ConfigurationCmdPathName);
                    ServiceName = key?.GetStringValue(WindowsServiceValueName);
                }
            }
            catch (IOException)
            {
                // ignore
            }
            catch (SecurityException)
            {
                // ignore
            }
            catch (UnauthorizedAccessException)
            {
                // ignore
            }

            // An empty registry value is treated like a missing one and falls back to
            // rabbitmqconfig.exe in the application directory.
            if (string.IsNullOrEmpty(_rabbitMQConfigPath))
            {
                _rabbitMQConfigPath = Path.Combine(SkylinePathConstants.ApplicationDirectory, "rabbitmqconfig.exe");
            }

            if (string.IsNullOrEmpty(ServiceName))
            {
                ServiceName = "RabbitMQ";
            }
        }

        /// <summary>
        /// Gets the name of the Windows service providing the message bus.
        /// </summary>
        public string ServiceName { get; }

        #region Public Methods

        /// <summary>
        /// Reads the TLS configuration file and converts it to an object.
        /// </summary>
        /// <param name="configurationFile">
        /// The name of the tls configuration file.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Exception thrown if <paramref name="configurationFile"/> is null.
        /// </exception>
        /// <returns>
        /// The <see cref="TlsConfiguration"/> object which contains the
        /// configuration settings.
        /// </returns>
        public TlsConfiguration ReadTlsConfiguration(string configurationFile)
        {
            if (configurationFile == null)
            {
                throw new ArgumentNullException(nameof(configurationFile));
            }

            // A missing file is not an error; the default TlsConfiguration is returned.
            if (!File.Exists(configurationFile))
            {
                return new TlsConfiguration();
            }

            var configJsonData = File.ReadAllText(configurationFile, Encoding.UTF8);
            // A file holding the JSON literal null deserializes to null and is also replaced by
            // the default.
            return JsonConvert.DeserializeObject<TlsConfiguration>(configJsonData) ?? new TlsConfiguration();
        }


        /// <summary>
        /// Runs the RabbitMQ config with the given arguments.
        /// </summary>
        /// <param name="arguments">
        /// RabbitMQ External Arguments.
        /// </param>
        /// <param name="token"> A cancellation token which can be used to cancel running the process. </param>
        /// <exception cref="SkylineException">
        /// Exception thrown if the rabbitmq config print an error back. 
        /// </exception>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public async Task RunRabbitMQConfigAsync(string arguments, CancellationToken token)
        {
            using (var proc = new System.Diagnostics.Process())
            {
                // Redirection requires UseShellExecute = false. Standard output is not redirected
                // and goes wherever the parent's output goes.
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo(_rabbitMQConfigPath, arguments)
                {
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                try
                {
                    // RunAsync calls Start before its first await. A failure to start therefore
                    // shows up here as an already-faulted task.
                    var exitTask = proc.RunAsync(RabbitMQConfigTimeout, token);
                    if (exitTask.IsFaulted)
                    {
                        // If the task faulted, the underlying exception is the cause for the
                        // process failing to run (e.g., rabbitmqconfig.exe binary can't be found). We want
                        // the reported cause, so check for the fault on the exitTask first.
                        await exitTask.ConfigureAwait(false);
                    }

                    // start reading the error output, otherwise there is a chance the other process deadlocks.
                    var errorStream = proc.StandardError.ReadToEndAsync();

                    // Closing standard input gives the tool end-of-input, so it cannot sit waiting
                    // for a reply.
                    proc.StandardInput.Close();

                    // Both the process exit and the full read of standard error must finish before
                    // the exit code is checked.
                    await Task.WhenAll(new[] { exitTask, errorStream }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Every failure from starting, waiting or reading is wrapped in a
                    // SkylineException, with the original as the inner exception.
                    throw new SkylineException(
                        string.Format(ServerConfiguratorLibrary.Properties.SLConfigLibLocalizedStrings.UnableToRunRabbitMQConfig, ex.Message), ex);
                }

                // This is reached only after the wait completed, so the process has exited and
                // ExitCode can be read.
                if (proc.ExitCode != 0)
                {
                    throw new SkylineException(string.Format(ServerConfiguratorLibrary.Properties.SLConfigLibLocalizedStrings.RunningRabbitMQConfigurationError, proc.ExitCode));
                }
            }
        }

        /// <summary>
        /// Writes the specified TLS configuration to the server configurator config file.
        /// </summary>
        /// <param name="configuration">
        /// <see cref="TlsConfiguration"/> object which contains the TLS configuration info. 
        /// </param>
        /// <param name="configurationFile">
        /// The file used to store the TLS configuration information.
        /// </param>
        /// <returns> Task.  This task may throw exceptions. </returns>
        public async Task WriteTlsConfigurationAsync(TlsConfiguration configuration, string configurationFile)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (configurationFile == null)
            {
                throw new ArgumentNullException(nameof(configurationFile));
            }


            var path = Path.GetDirectoryName(configurationFile);
            if (!Directory.Exists(path))
            {
                // CreateDirectory also creates any missing intermediate directories.
                Directory.CreateDirectory(path);
            }

            string configJsonData = JsonConvert.SerializeObject(configuration, Formatting.Indented);

            // Encoding.UTF8.GetBytes writes no byte-order mark. ReadTlsConfiguration reads the
            // file back as UTF-8.
            byte[] encodedText = Encoding.UTF8.GetBytes(configJsonData);

            // FileMode.Create truncates an existing file. FileShare.None keeps others from opening
            // it during the write. The final true requests asynchronous I/O with a 4096-byte
            // buffer.
            using (FileStream stream = new FileStream(configurationFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
               await stream.WriteAsync(encodedText, 0, encodedText.Length).ConfigureAwait(false);
            }
        }

        #endregion

    }
}
