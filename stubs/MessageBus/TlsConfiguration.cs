// Stand-in for NI's NationalInstruments.Skyline.MessageBus.MessageObjects.TlsConfiguration, written from its
// caller RabbitMQConfig: the broker's TLS settings as the configuration file holds them.
namespace NationalInstruments.Skyline.MessageBus.MessageObjects
{
    /// <summary>
    /// The TLS settings of the message broker.
    /// </summary>
    public class TlsConfiguration
    {
        /// <summary>
        /// Gets or sets a value indicating whether the broker accepts TLS connections.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the path of the broker's certificate.
        /// </summary>
        public string CertificatePath { get; set; }
    }
}
