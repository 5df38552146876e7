// Stand-in for NI's NationalInstruments.Skyline.SkylineUtilities, written from its callers in src/.
using System.IO;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Where the keys of Skyline services are kept.
    /// </summary>
    public static class CryptoUtilities
    {
        /// <summary>
        /// Gets the path of the PEM file that holds a service's public key.
        /// </summary>
        /// <param name="serviceName"> The name of the service. </param>
        /// <returns> The path of the public-key file. </returns>
        public static string GetPubFilePath(string serviceName)
        {
            return Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "Keys", serviceName + ".pub.pem");
        }
    }

    /// <summary>
    /// Constants of the Skyline environment.
    /// </summary>
    public static class SkylineEnvironmentConstants
    {
        /// <summary>
        /// The name of a service group that has none.
        /// </summary>
        public const string DefaultServiceGroupName = "Default";
    }
}
