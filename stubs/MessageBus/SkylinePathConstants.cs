// Stand-in for NI's NationalInstruments.Skyline.MessageBus.SkylinePathConstants, written from its callers in src/:
// the fixed folders of a Skyline installation on this machine, under the common application-data folder.
using System;
using System.IO;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The folders of a Skyline installation.
    /// </summary>
    public static class SkylinePathConstants
    {
        private static readonly string _nationalInstrumentsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "National Instruments");

        /// <summary>
        /// Gets the folder of the programs shared by NI products, ending in a directory separator.
        /// </summary>
        public static string SharedProgramFilesDirectory { get; } =
            Path.Combine(_nationalInstrumentsDirectory, "Shared") + Path.DirectorySeparatorChar;

        /// <summary>
        /// Gets the folder of the Skyline programs.
        /// </summary>
        public static string ApplicationDirectory { get; } = Path.Combine(_nationalInstrumentsDirectory, "Skyline");

        /// <summary>
        /// Gets the folder of the Skyline data.
        /// </summary>
        public static string ApplicationDataDirectory { get; } = Path.Combine(ApplicationDirectory, "Data");
    }
}
