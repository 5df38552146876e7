// Stand-in for NI's AMQP connection classes of NationalInstruments.Skyline.MessageBus, written from their callers
// in src/: the connection settings, and a connection opened with RabbitMQ.Client.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The settings of a connection to the message broker.
    /// </summary>
    public class AmqpConfiguration
    {
        /// <summary>
        /// Gets or sets the broker's host.
        /// </summary>
        public string Host { get; set; } = "localhost";

        /// <summary>
        /// Gets or sets the broker's port.
        /// </summary>
        public int Port { get; set; } = 5672;

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; } = "guest";

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; } = "guest";
    }

    /// <summary>
    /// Reads the connection settings from the files "Config/&lt;id&gt;.json" in the Skyline data folder, and keeps them.
    /// </summary>
    public static class AmqpConfigurationManager
    {
        private static readonly Dictionary<string, AmqpConfiguration> _configurations = new Dictionary<string, AmqpConfiguration>();

        /// <summary>
        /// Forgets the settings read so far.
        /// </summary>
        public static void Reset()
        {
            lock (_configurations)
            {
                _configurations.Clear();
            }
        }

        /// <summary>
        /// Gets the connection settings of an id.
        /// </summary>
        /// <param name="id"> The id of the settings. </param>
        /// <param name="required"> Whether the settings file must exist; without it, the local broker's defaults. </param>
        /// <returns> The connection settings. </returns>
        public static AmqpConfiguration GetConfiguration(string id, bool required)
        {
            lock (_configurations)
            {
                if (!_configurations.TryGetValue(id, out var configuration))
                {
                    string path = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "Config", id + ".json");
                    configuration = !required && !File.Exists(path)
                        ? new AmqpConfiguration()
                        : JsonConvert.DeserializeObject<AmqpConfiguration>(File.ReadAllText(path));
                    _configurations[id] = configuration;
                }
                return configuration;
            }
        }
    }

    /// <summary>
    /// Opens and holds a connection to the message broker.
    /// </summary>
    public sealed class AmqpConnectionManager : IDisposable
    {
        private const int DefaultTimeoutMilliseconds = 5000;

        private readonly AmqpConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="AmqpConnectionManager"/> class.
        /// </summary>
        /// <param name="configuration"> The connection settings. </param>
        public AmqpConnectionManager(AmqpConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Gets the open connection, or null.
        /// </summary>
        public IConnection Connection { get; private set; }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        /// <param name="timeoutMilliseconds"> The time to wait for the broker, or 0 for the default time. </param>
        public void OpenConnection(int timeoutMilliseconds)
        {
            var factory = new ConnectionFactory
            {
                HostName = _configuration.Host,
                Port = _configuration.Port,
                UserName = _configuration.UserName,
                Password = _configuration.Password,
                RequestedConnectionTimeout = TimeSpan.FromMilliseconds(
                    timeoutMilliseconds > 0 ? timeoutMilliseconds : DefaultTimeoutMilliseconds),
            };
            Connection = factory.CreateConnection();
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose()
        {
            Connection?.Dispose();
            Connection = null;
        }
    }
}
