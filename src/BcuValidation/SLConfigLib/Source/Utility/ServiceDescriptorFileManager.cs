/*
 * Loads a service descriptor from disk, picks a group-manifest or single-descriptor parser by file
 * name, and keeps the resulting accessor as its one piece of instance state. Each query or edit
 * first checks that something was loaded, then delegates to the accessor. Saving serializes the
 * accessor and swaps the file in through a temporary file in the same directory. Placeholder
 * tokens map to functions that compute and cache two install directories, one read from the
 * Windows registry with a fallback. A static helper also loads an RSA public key from a PEM file.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Properties;
using NationalInstruments.Skyline.SkylineUtilities;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Manages some attributes of the service descriptor JSON file
    /// </summary>
    public class ServiceDescriptorFileManager : IServiceDescriptorFileManager
    {
        /// <summary>
        /// Cached once per process by the getters below; null means not yet computed.
        /// </summary>
        private static string _niSharedDir64;
        private static string _niPubAppDataDir;

        /// <summary>
        /// Null until a read succeeds and replaced wholesale by each later read; a failed read
        /// leaves the previous one in place.
        /// </summary>
        private ServiceDescriptorAccessor _accessor;

        /// <summary>
        /// Maps each placeholder token to a function rather than a string, so directories are
        /// looked up only when replacement runs; being virtual, a subclass can supply other paths.
        /// </summary>
        protected virtual IReadOnlyDictionary<string, Func<string>> PathReplacementMap { get; }
            = new Dictionary<string, Func<string>>()
            {
                { "%ni-paths-NISHAREDDIR64%", GetNiSharedDir64 },
                { "%ni-paths-NIPUBAPPDATADIR%", GetNiPubAppDataDir },
            };

        /// <summary>
        /// Returns true if there is a Service Descriptor file loaded
        /// </summary>
        public bool IsFileLoaded => _accessor != null;

        public async Task ReadServiceDescriptorFileAsync(string filePath)
        {
            try
            {
                string fileContents;
                // Opened for asynchronous I/O and shared for reading only, so other readers may
                // open the file meanwhile but writers may not.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
                using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                {
                    fileContents = await reader.ReadToEndAsync().ConfigureAwait(false);
                }
                // Only the name, not the directory, reaches the parser choice, so a folder named
                // with _group_ does not switch the format.
                string fileName = Path.GetFileName(filePath);
                ReadServiceDescriptorFile(fileName, fileContents);
            }
            catch (JsonException je)
            {
                throw new SkylineException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        SLConfigLibLocalizedStrings.InvalidServiceDescriptor,
                        je.Message),
                    je);
            }
            catch (Exception ex)
            {
                throw new SkylineException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        SLConfigLibLocalizedStrings.UnableToReadServiceDescriptor,
                        ex.Message),
                    ex);
            }
        }

        public void ReadServiceDescriptorFile(string fileName, string contents)
        {
            // The check is case-sensitive: app_group_x.json goes to the group list parser, while
            // App_GROUP_x.json is read as a single descriptor.
            if (fileName.Contains("_group_"))
            {
                _accessor = ServiceGroupsAccessor.Parse(
                    contents,
                    PathReplacementMap);
            }
            else
            {
                _accessor = ServiceDescriptorFileAccessor.Parse(
                    contents,
                    PathReplacementMap);
            }
        }

        [SuppressMessage(
            "Globalization",
            "CA1305:Specify IFormatProvider",
            Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public async Task WriteServiceDescriptorFileAsync(string filePath)
        {
            try
            {
                // Checked inside the try, so a missing descriptor is also reported through the
                // write-failure wrapper.
                VerifyAccessor();

                string output = _accessor.Serialize();
                byte[] content = Encoding.UTF8.GetBytes(output);

                // The temporary file goes in the target's directory, so the final replace or move
                // stays within that directory. A fresh GUID name opened with CreateNew cannot
                // overwrite an existing file.
                string tempFileName = Guid.NewGuid().ToString() + ".tmp";
                string tempPath = Path.Combine(
                    Path.GetDirectoryName(filePath),
                    tempFileName);
                try
                {
                    using (var stream = new FileStream(
                        tempPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        4096,
                        true))
                    {
                        await stream.WriteAsync(content, 0, content.Length).ConfigureAwait(false);
                    }
                    // File.Replace needs an existing destination, so a first save uses Move
                    // instead; the null argument means no backup copy is kept.
                    if (File.Exists(filePath))
                    {
                        File.Replace(
                            tempPath,
                            filePath,
                            null);
                    }
                    else
                    {
                        File.Move(
                            tempPath,
                            filePath);
                    }
                }
                catch
                {
                    // Attempt best effort cleanup of temporary file.
                    if (File.Exists(tempPath))
                    {
                        try
                        {
                            File.Delete(tempPath);
                        }
                        catch
                        {
                        }
                    }
                    // Cleanup errors are swallowed so the original write or replace failure is
                    // what the outer handler wraps.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Formatted with the current culture, since no provider is given.
                throw new SkylineException(
                    string.Format(
                        SLConfigLibLocalizedStrings.UnableToWriteServiceDescriptor,
                        ex.Message),
                    ex);
            }
        }

        /// <summary>
        /// Guards every operation that needs a loaded descriptor, throwing the localized
        /// no-descriptor error instead of a null reference.
        /// </summary>
        private void VerifyAccessor()
        {
            if (_accessor == null)
            {
                string errorInfo = string.Format(
                    CultureInfo.InvariantCulture,
                    SLConfigLibLocalizedStrings.InvalidServiceDescriptor,
                    SLConfigLibLocalizedStrings.NoServiceDescriptorLoaded);
                throw new SkylineException(errorInfo);
            }
        }

        /// <summary>
        /// Returns a fresh list each call, filled by the accessor's flattening.
        /// </summary>
        public List<KeyValuePair<string, string>> GetServiceDescriptorInfo()
        {
            VerifyAccessor();

            var info = new List<KeyValuePair<string, string>>();
            _accessor.GetServiceDescriptorInfo(info);
            return info;
        }

        public void GetUserAccountCredentials(out string userName, out string passwordEncrypted)
        {
            VerifyAccessor();

            _accessor.GetUserAccountCredentials(out userName, out passwordEncrypted);
        }

        public void SetUserAccountCredentials(string userName, string passwordEncrypted)
        {
            VerifyAccessor();

            _accessor.SetUserAccountCredentials(userName, passwordEncrypted);
        }

        public void ReplacePlaceholderPaths()
        {
            VerifyAccessor();

            _accessor.ReplacePlaceholderPaths();
        }

        /// <summary>
        /// Reads the ServiceManager public key file as PEM and converts it to an RSA provider the
        /// caller must dispose. Access and I/O failures, including a missing file, give null rather
        /// than an exception.
        /// </summary>
        public static RSACryptoServiceProvider GetPublicKey()
        {
            string keyPath = CryptoUtilities.GetPubFilePath("ServiceManager");
            try
            {
                using (StreamReader sr = File.OpenText(keyPath))
                {
                    PemReader pr = new PemReader(sr);
                    // Any other PEM object, such as a key pair or certificate, or an empty file,
                    // yields null.
                    if (!(pr.ReadObject() is RsaKeyParameters key))
                    {
                        return null;
                    }

                    RSAParameters rsaParams = DotNetUtilities.ToRSAParameters(key);

                    var rsa = new RSACryptoServiceProvider();
                    rsa.ImportParameters(rsaParams);
                    return rsa;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                return null;
            }
        }
        public void SetPostgresArguments(string databasePath)
        {
            VerifyAccessor();

            _accessor.SetPostgresArguments(databasePath);
        }

        /// <summary>
        /// Computes once and caches. A trailing separator is dropped so a placeholder followed by a
        /// separator does not double it: C:\Shared\ becomes C:\Shared, while C:\Shared stays as is.
        /// </summary>
        private static string GetNiSharedDir64()
        {
            if (_niSharedDir64 == null)
            {
                // Remove trailing directory separator if present
                if (SkylinePathConstants.SharedProgramFilesDirectory[SkylinePathConstants.SharedProgramFilesDirectory.Length - 1] ==
                    Path.DirectorySeparatorChar)
                {
                    _niSharedDir64 = SkylinePathConstants.SharedProgramFilesDirectory.Remove(SkylinePathConstants.SharedProgramFilesDirectory.Length - 1);
                }
                else
                {
                    _niSharedDir64 = SkylinePathConstants.SharedProgramFilesDirectory;
                }
            }
            return _niSharedDir64;
        }

        private static string GetNiPubAppDataDir()
        {
            if (_niPubAppDataDir == null)
            {
                // On Windows the registry value wins, and the common application data folder with
                // National Instruments appended is the fallback; other platforms use a fixed path.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string dataDir;
                    if (!TryGetKeyValue(@"SOFTWARE\National Instruments\Common\Installer", "NIPUBAPPDATADIR", out dataDir)) {
                        dataDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "National Instruments");
                    }

                    // Remove trailing directory separator if present
                    if (dataDir[dataDir.Length - 1] == Path.DirectorySeparatorChar)
                    {
                        _niPubAppDataDir = dataDir.Remove(dataDir.Length - 1);
                    }
                    else
                    {
                        _niPubAppDataDir = dataDir;
                    }
                }
                else
                {
                    // We have chosen to use /var/lib in Linux as the root for the NI Public Application Data directory.
                    // We did this for backwards compatibility instead of using an OS default location.
                    _niPubAppDataDir = "/var/lib";
                }
            }
            return _niPubAppDataDir;
        }

        /// <summary>
        /// Reads a value from the 64-bit local machine view. A missing key, a missing value, or any
        /// exception such as denied access gives false and a null output.
        /// </summary>
        private static bool TryGetKeyValue(string address, string keyName, out string keyValue)
        {
            try
            {
                // Use native view because we should be accessing a 64-bit registry hive.
                using (RegistryKey regKeyBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (regKeyBase != null)
                    {
                        using (RegistryKey regKey = regKeyBase.OpenSubKey(address))
                        {
                            if (regKey != null)
                            {
                                object value = regKey.GetValue(keyName);

                                if (value != null)
                                {
                                    keyValue = value.ToString();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
            keyValue = null;
            return false;
        }
    }
}
