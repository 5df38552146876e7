/*
 * Tests ServiceDescriptorFileManager. The manager loads a JSON descriptor, which is either an
 * object under ServiceDescriptor or a bare array of service groups. It flattens the descriptor
 * into dotted key/value info, edits credentials, Postgres arguments and placeholder paths, and
 * writes the result back. Each test gets a fresh manager and a fresh temporary folder, which
 * Dispose deletes recursively. Order matters: a descriptor must be read before info, edits or
 * writes work, or the manager throws "No service descriptor is loaded."
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Tests
{
    public sealed class ServiceDescriptorFileManagerTests : IDisposable
    {
        /// <summary>
        /// Puts a placeholder in each place ReplacePlaceholderPaths is checked: environment
        /// variables, properties, initializer path and arguments, the probe command and each probe
        /// argument. Its only group has no Name, so info lists it under "Default".
        /// </summary>
        private const string Descriptor = @"{ ""ServiceDescriptor"": {
            ""Name"": ""Postgres"", ""Version"": ""1.2"", ""StartType"": ""automatic"",
            ""DependsOn"": [ { ""Name"": ""Broker"", ""Version"": ""2.0"", ""OnSameNode"": true } ],
            ""ServiceGroups"": [ {
                ""Singleton"": true, ""DefaultInstanceCount"": 1, ""StartMode"": ""manual"",
                ""EnvironmentVariables"": { ""BIN"": ""%ni-paths-NISHAREDDIR64%/bin"" },
                ""Properties"": { ""Arguments"": ""-D old"", ""Data"": ""%ni-paths-NIPUBAPPDATADIR%/data"" },
                ""Initializers"": [ { ""Path"": ""%ni-paths-NISHAREDDIR64%/init"", ""Arguments"": ""--in %ni-paths-NIPUBAPPDATADIR%"" } ] } ],
            ""Probes"": { ""LivenessProbe"": {
                ""Command"": ""%ni-paths-NISHAREDDIR64%/probe"", ""Arguments"": [ ""%ni-paths-NIPUBAPPDATADIR%/x"", ""-v"" ] } } } }";

        /// <summary>
        /// A bare array of two groups. The second has no Name, so its keys appear under "Default".
        /// With no enclosing descriptor object, info has no top-level keys such as name.
        /// </summary>
        private const string Groups = @"[
            { ""Name"": ""Web"", ""Singleton"": false, ""DefaultInstanceCount"": 3, ""StartMode"": ""automatic"" },
            { ""DefaultInstanceCount"": 1, ""StartMode"": ""manual"", ""Properties"": { ""Port"": ""80"" } } ]";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private readonly ServiceDescriptorFileManager _manager = new ServiceDescriptorFileManager();

        public ServiceDescriptorFileManagerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task ReadServiceDescriptorFileAsync_Descriptor_ListsItsInformation()
        {
            await _manager.ReadServiceDescriptorFileAsync(WriteFile("postgres.json", Descriptor));

            // IsFileLoaded becomes true only after a successful read; the invalid-descriptor
            // theory checks that it stays false.
            Assert.True(_manager.IsFileLoaded);
            var info = Info();
            Assert.Equal("Postgres", info["name"]);
            Assert.Equal("1.2", info["version"]);
            Assert.Equal("automatic", info["startType"]);
            // Dependencies are keyed by the dependency's Name, and boolean values come back as
            // lowercase "true".
            Assert.Equal("2.0", info["dependsOn.Broker.version"]);
            Assert.Equal("true", info["dependsOn.Broker.onSameNode"]);
            Assert.Equal("true", info["serviceGroups.Default.singleton"]);
            Assert.Equal("1", info["serviceGroups.Default.defaultInstanceCount"]);
            Assert.Equal("manual", info["serviceGroups.Default.startMode"]);
            Assert.Equal("%ni-paths-NISHAREDDIR64%/bin", info["serviceGroups.Default.environmentVariables.BIN"]);
            Assert.Equal("-D old", info["serviceGroups.Default.properties.Arguments"]);
        }

        [Fact]
        public void ReadServiceDescriptorFile_GroupManifest_ListsEachGroup()
        {
            Assert.False(_manager.IsFileLoaded);

            // Parses the given text directly; no file with this name is written to the folder
            // first.
            _manager.ReadServiceDescriptorFile("web_group_1.json", Groups);

            var info = Info();
            Assert.Equal(7, info.Count);
            Assert.False(info.ContainsKey("name"));
            Assert.Equal("false", info["serviceGroups.Web.singleton"]);
            Assert.Equal("3", info["serviceGroups.Web.defaultInstanceCount"]);
            Assert.Equal("automatic", info["serviceGroups.Web.startMode"]);
            Assert.Equal("80", info["serviceGroups.Default.properties.Port"]);
        }

        [Fact]
        public async Task WriteServiceDescriptorFileAsync_NewAndExistingFile_WritesTheDescriptor()
        {
            _manager.ReadServiceDescriptorFile("web_group_1.json", Groups);
            string path = Path.Combine(_folder, "out_group_.json");

            // The first write creates the file and the second, made after credentials are set,
            // overwrites it. The last assertion checks that this path is the only file in the
            // folder, so no temporary or backup file is left behind.
            await _manager.WriteServiceDescriptorFileAsync(path);
            _manager.SetUserAccountCredentials("svc", "secret");
            await _manager.WriteServiceDescriptorFileAsync(path);

            var reread = new ServiceDescriptorFileManager();
            await reread.ReadServiceDescriptorFileAsync(path);
            reread.GetUserAccountCredentials(out string userName, out string password);
            // A separate manager reads back the credentials, and its info count matches the
            // source, so the write drops no groups or properties.
            Assert.Equal(("svc", "secret"), (userName, password));
            Assert.Equal(Info().Count, reread.GetServiceDescriptorInfo().Count);
            Assert.Equal(new[] { path }, Directory.GetFiles(_folder));
        }

        [Fact]
        public void SetUserAccountCredentials_SetsReplacesAndClears()
        {
            _manager.ReadServiceDescriptorFile("web_group_1.json", Groups);

            // Clearing when nothing is set must work. An empty password clears only the password,
            // while an empty user name clears both, even when a password is given.
            _manager.SetUserAccountCredentials(null, null);
            Assert.Equal((null, null), Credentials());
            _manager.SetUserAccountCredentials("svc", "secret");
            Assert.Equal(("svc", "secret"), Credentials());
            _manager.SetUserAccountCredentials("other", string.Empty);
            Assert.Equal(("other", null), Credentials());
            _manager.SetUserAccountCredentials("svc", "secret");
            _manager.SetUserAccountCredentials(string.Empty, "ignored");
            Assert.Equal((null, null), Credentials());
        }

        [Fact]
        public async Task ReplacePlaceholderPaths_ReplacesEveryPlaceholder()
        {
            // The shared placeholder is expected to become SharedProgramFilesDirectory without its
            // trailing separator, so "%ni-paths-NISHAREDDIR64%/bin" becomes shared + "/bin" with
            // no doubled separator. The assertions expect the NIPUBAPPDATADIR placeholder to
            // become "/var/lib".
            string shared = SkylinePathConstants.SharedProgramFilesDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string path = WriteFile("postgres.json", Descriptor);
            await _manager.ReadServiceDescriptorFileAsync(path);

            _manager.ReplacePlaceholderPaths();
            // The replacements are checked in the written file, so they must reach the JSON that
            // the write serializes, not just the info list.
            await _manager.WriteServiceDescriptorFileAsync(path);

            var descriptor = JObject.Parse(File.ReadAllText(path))["ServiceDescriptor"];
            var group = descriptor["ServiceGroups"][0];
            var probe = descriptor["Probes"]["LivenessProbe"];
            Assert.Equal(shared + "/bin", (string)group["EnvironmentVariables"]["BIN"]);
            Assert.Equal("/var/lib/data", (string)group["Properties"]["Data"]);
            Assert.Equal(shared + "/init", (string)group["Initializers"][0]["Path"]);
            Assert.Equal("--in /var/lib", (string)group["Initializers"][0]["Arguments"]);
            Assert.Equal(shared + "/probe", (string)probe["Command"]);
            // Every element of the probe Arguments array is replaced, and elements without a
            // placeholder, such as "-v", pass through unchanged.
            Assert.Equal(new[] { "/var/lib/x", "-v" }, probe["Arguments"].Values<string>());
        }

        [Fact]
        public void SetPostgresArguments_SetsTheDataPathOrTheDefault()
        {
            _manager.ReadServiceDescriptorFile("postgres.json", Descriptor);

            // The argument is used as given after "-D ", replacing "-D old", and any quotes come
            // from the caller. An empty argument falls back to PostgreSQLDatabase under
            // ApplicationDataDirectory, which the manager quotes itself.
            _manager.SetPostgresArguments("\"/data/pg\"");
            Assert.Equal("-D \"/data/pg\"", Info()["serviceGroups.Default.properties.Arguments"]);
            _manager.SetPostgresArguments(string.Empty);
            string defaultPath = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "PostgreSQLDatabase");
            Assert.Equal("-D \"" + defaultPath + "\"", Info()["serviceGroups.Default.properties.Arguments"]);
        }

        [Fact]
        public void GetPublicKey_ReadsThePemFileOrGivesNull()
        {
            // Writes a new 1024-bit public key in PEM form at the path CryptoUtilities gives for
            // ServiceManager. GetPublicKey must load it with the same modulus.
            string keyPath = CryptoUtilities.GetPubFilePath("ServiceManager");
            Directory.CreateDirectory(Path.GetDirectoryName(keyPath));
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                using (var writer = new StreamWriter(keyPath))
                {
                    new PemWriter(writer).WriteObject(DotNetUtilities.GetRsaPublicKey(rsa));
                }
                try
                {
                    using (var key = ServiceDescriptorFileManager.GetPublicKey())
                    {
                        Assert.Equal(rsa.ExportParameters(false).Modulus, key.ExportParameters(false).Modulus);
                    }
                }
                finally
                {
                    // The key file is deleted before the last assertion, so GetPublicKey then
                    // finds no file and returns null.
                    File.Delete(keyPath);
                }
            }

            Assert.Null(ServiceDescriptorFileManager.GetPublicKey());
        }

        /// <summary>
        /// The three cases are an empty ServiceGroups array, a member the descriptor type lacks,
        /// and truncated JSON. Each must throw and leave IsFileLoaded false.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""ServiceDescriptor"": { ""Name"": ""x"", ""ServiceGroups"": [] } }", "No service groups were found.")]
        [InlineData(@"{ ""ServiceDescriptor"": { ""Unknown"": 1 } }", "Could not find member 'Unknown'")]
        [InlineData(@"{ ""ServiceDescriptor"": ", "The service descriptor is not valid")]
        public async Task ReadServiceDescriptorFileAsync_InvalidDescriptor_Throws(string contents, string message)
        {
            var ex = await Assert.ThrowsAsync<SkylineException>(
                () => _manager.ReadServiceDescriptorFileAsync(WriteFile("bad.json", contents)));

            Assert.Contains(message, ex.Message);
            Assert.False(_manager.IsFileLoaded);
        }

        [Fact]
        public async Task ReadAndWrite_UnreadableFileOrNothingLoaded_Throw()
        {
            // A missing file fails with the read prefix. Writing or getting info with nothing
            // loaded gives the "not valid" message, and the write wraps it in its own prefix.
            var read = await Assert.ThrowsAsync<SkylineException>(
                () => _manager.ReadServiceDescriptorFileAsync(Path.Combine(_folder, "missing.json")));
            var write = await Assert.ThrowsAsync<SkylineException>(
                () => _manager.WriteServiceDescriptorFileAsync(Path.Combine(_folder, "out.json")));
            var info = Assert.Throws<SkylineException>(() => _manager.GetServiceDescriptorInfo());

            Assert.StartsWith("Unable to read the service descriptor: ", read.Message);
            Assert.Equal("Unable to write the service descriptor: The service descriptor is not valid: No service descriptor is loaded.", write.Message);
            Assert.Equal("The service descriptor is not valid: No service descriptor is loaded.", info.Message);
        }

        [Theory]
        [InlineData(@"{ ""Command"": ""c"", ""Arguments"": ""%ni-paths-NIPUBAPPDATADIR%"" }")]
        [InlineData(@"{ ""Command"": [ ""c"" ] }")]
        public void ReplacePlaceholderPaths_InvalidLivenessProbe_Throws(string probe)
        {
            // A group with no members is enough to pass the "no service groups" check. The bad
            // probe is rejected only by ReplacePlaceholderPaths, not by the read.
            _manager.ReadServiceDescriptorFile("x.json", @"{ ""ServiceDescriptor"": { ""ServiceGroups"": [ { } ], ""Probes"": { ""LivenessProbe"": " + probe + " } } }");

            var ex = Assert.Throws<SkylineException>(() => _manager.ReplacePlaceholderPaths());

            Assert.Equal("The service descriptor is not valid: The liveness probe's Command must be a string and its Arguments an array of strings.", ex.Message);
        }

        private string WriteFile(string name, string contents)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, contents);
            return path;
        }

        private Dictionary<string, string> Info()
        {
            // Copies the info pairs into a dictionary for lookup by key. ToDictionary throws on a
            // repeated key, so this also requires each info key to be unique.
            return _manager.GetServiceDescriptorInfo().ToDictionary(p => p.Key, p => p.Value);
        }

        private (string, string) Credentials()
        {
            _manager.GetUserAccountCredentials(out string userName, out string password);
            return (userName, password);
        }
    }
}
