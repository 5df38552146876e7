/*
 * Declares how a service descriptor is loaded from a path or from a name plus text, saved back,
 * flattened into key/value pairs, and edited for credentials, placeholder paths and database
 * arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
   public interface IServiceDescriptorFileManager
    {
        bool IsFileLoaded { get; }

        Task ReadServiceDescriptorFileAsync(string filePath);
        void ReadServiceDescriptorFile(string fileName, string contents);

        Task WriteServiceDescriptorFileAsync(string filePath);

        List<KeyValuePair<string, string>> GetServiceDescriptorInfo();

        void GetUserAccountCredentials(out string userName, out string passwordEncrypted);

        void SetUserAccountCredentials(string userName, string passwordEncrypted);

        void ReplacePlaceholderPaths();

        void SetPostgresArguments(string databasePath);
   }
}
