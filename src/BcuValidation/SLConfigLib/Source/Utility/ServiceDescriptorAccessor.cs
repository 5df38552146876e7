namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using MessageBus;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using SkylineMessageLibrary.ServiceManagerMessages;
    using SkylineMessageLibrary.MessageObjects;
    using SkylineUtilities;

    /// <summary>
    /// Base abstract class for exposing information about service using Service Group schema.
    /// </summary>
    internal abstract class ServiceDescriptorAccessor
    {
        /// <summary>
        /// The settings are built once per process and shared by every derived accessor.
        /// </summary>
        static ServiceDescriptorAccessor()
        {
            // StringEnumConverter writes enum members by name, honouring EnumMember values, rather
            // than as numbers.
            SerializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                Converters =
                {
                    new StringEnumConverter()
                }
            };

            // MissingMemberHandling.Error makes deserialization throw on a JSON property with no
            // matching member, instead of silently dropping it.
            DeserializerSettings = new JsonSerializerSettings
            { 
                MissingMemberHandling = MissingMemberHandling.Error,
                Converters =
                {
                    new StringEnumConverter()
                }
            };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceDescriptorAccessor"/> class.
        /// Protected constructor to prevent anyone from creating instance of the base type.
        /// </summary>
        /// <param name="pathReplacementMap">
        /// A dictionary that holds a map of the placeholder string that need to be replaced in the service descriptor
        /// and the the function for computing the absolute path which will be replaced with placeholder.
        /// </param>
        protected ServiceDescriptorAccessor(IReadOnlyDictionary<string, Func<string>> pathReplacementMap)
        {
            // The map is copied, so later changes to the caller's dictionary have no effect here.
            // Each Func runs only when its placeholder is found in a value.
            _pathReplacementMap = pathReplacementMap.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Produces a JSON string that represents this Service Descriptor.
        /// </summary>
        /// <returns> The JSON representation of this service descriptor. </returns>
        public abstract string Serialize();

        /// <summary>
        /// Gets the user account credentials for the service.
        /// </summary>
        /// <param name="userName">
        /// When this method returns, contains the user account name that the service should be run under.
        /// This parameter is passed uninitialized.
        /// </param>
        /// <param name="passwordEncrypted">
        /// When this method returns, contains the encrypted user account password under which the service should be
        /// run under. This parameter is passed uninitialized.
        /// </param>
        public void GetUserAccountCredentials(out string userName, out string passwordEncrypted)
        {
            // Both outputs start as null, so a missing dictionary or a missing key reads back as
            // null.
            userName = null;
            passwordEncrypted = null;
            if (ServiceGroup.Properties == null)
            {
                return;
            }

            ServiceGroup.Properties.TryGetValue(SkylineExeProperties.Username.ToString(), out userName);
            ServiceGroup.Properties.TryGetValue(SkylineExeProperties.DPAPIEncryptedPassword.ToString(), out passwordEncrypted);
        }

        /// <summary>
        /// Sets the user account credentials for the service.
        /// </summary>
        /// <param name="userName">
        /// The user account name that the service should be run under
        /// </param>
        /// <param name="passwordEncrypted">
        /// The encrypted user account password under which the service should be run under
        /// </param>
        /// <remarks>
        /// Passing a null or empty string for <paramref name="userName"/> clears any stored credentials
        /// </remarks>
        public void SetUserAccountCredentials(string userName, string passwordEncrypted)
        {
            // With no dictionary and no user there is nothing to clear. Properties is left null
            // rather than created empty.
            if (ServiceGroup.Properties == null)
            {
                if (string.IsNullOrEmpty(userName))
                {
                    return;
                }

                ServiceGroup.Properties = new Dictionary<string, string>();
            }

            if (string.IsNullOrEmpty(userName))
            {
                // An empty user clears the password as well; a password is never stored without a
                // user.
                ServiceGroup.Properties.Remove(SkylineExeProperties.Username.ToString());
                ServiceGroup.Properties.Remove(SkylineExeProperties.DPAPIEncryptedPassword.ToString());
            }
            else
            {
                ServiceGroup.Properties[SkylineExeProperties.Username.ToString()] = userName;
                // An empty password removes any previously stored one instead of keeping it.
                if (string.IsNullOrEmpty(passwordEncrypted))
                {
                    ServiceGroup.Properties.Remove(SkylineExeProperties.DPAPIEncryptedPassword.ToString());
                }
                else
                {
                    ServiceGroup.Properties[SkylineExeProperties.DPAPIEncryptedPassword.ToString()] = passwordEncrypted;
                }
            }
        }

        /// <summary>
        /// Produces string information about this service in a format that is suitable for writing back to the service
        /// descriptor by using the service group schema.
        /// </summary>
        /// <param name="info"> The list that receives information about this service descriptor. </param>
        public abstract void GetServiceDescriptorInfo(List<KeyValuePair<string, string>> info);

        /// <summary>
        /// Replaces file paths defined by the service descriptor whose value match the keys defined in _pathReplacementMap with the
        /// corresponding value.
        /// </summary>
        public virtual void ReplacePlaceholderPaths()
        {
            if (ServiceGroup.Properties != null)
            {
                ReplaceDictionaryPlaceholderPaths(ServiceGroup.Properties);
            }

            if (ServiceGroup.EnvironmentVariables != null)
            {
                ReplaceDictionaryPlaceholderPaths(ServiceGroup.EnvironmentVariables);
            }

            if (ServiceGroup.Initializers != null)
            {
                ReplaceInitializerPlaceholderPaths(ServiceGroup.Initializers);
            }
        }

        /// <summary>
        /// Sets the database path information for postgres specific service group
        /// </summary>
        /// <param name="databasePath">
        /// The path to the location of database data.
        /// </param>
        public void SetPostgresArguments(string databasePath)
        {
            // Any existing "Arguments" property is overwritten.
            ServiceGroup.Properties[PostgresArguments] = CreatePostgresArguments(databasePath);
        }

        #region Private Members

        /// <summary>
        /// Gets the service group schema information about the service. This includes parameters about initializers, properties, standard or
        /// environment variables and so on.
        /// </summary>
        protected abstract ServiceGroup ServiceGroup { get; }

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        protected const string NameInfoKeyPart = "name";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        protected const string VersionInfoKeyPart = "version";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        protected const string StartTypeInfoKeyPart = "startType";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        protected const string DependsOnInfoKeyPart = "dependsOn";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        protected const string OnSameNodeInfoKeyPart = "onSameNode";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        private const string ServiceGroupsInfoKeyPart = "serviceGroups";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        private const string SingletonInfoKeyPart = "singleton";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        private const string DefaultInstanceCountInfoKeyPart = "defaultInstanceCount";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        private const string StartModeInfoKeyPart = "startMode";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        private const string EnvironmentVariablesInfoKeyPart = "environmentVariables";

        /// <summary>
        /// Constant used for the formatting of information key
        /// </summary>
        private const string PropertiesInfoKeyPart = "properties";

        /// <summary>
        /// Key constant used for setting Postgresql database path information
        /// </summary>
        private const string PostgresArguments = "Arguments";

        /// <summary>
        /// Map of placeholder strings to the functions computing the paths that replace them.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Func<string>> _pathReplacementMap;

        /// <summary>
        /// Serialization settings used during the serialization of the service descriptor using Json.Net.
        /// </summary>
        protected static JsonSerializerSettings SerializerSettings { get; }

        /// <summary>
        /// Deserialization settings used during the deserialization of the service descriptor using Json.Net.
        /// </summary>
        protected static JsonSerializerSettings DeserializerSettings { get; }

        /// <summary>
        /// Adds service group information to the specified list
        /// </summary>
        /// <param name="groups">service groups</param>
        /// <param name="info">list of information key/values</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1308", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        protected static void AddServiceGroupInfo(List<ServiceGroup> groups, List<KeyValuePair<string, string>> info)
        {
            // A null group list adds nothing.
            if (groups == null)
            {
                return;
            }

            foreach (var serviceGroup in groups)
            {
                var groupName = serviceGroup.Name;
                if (string.IsNullOrEmpty(groupName))
                {
                    // Unnamed groups are reported under the default service group name.
                    groupName = SkylineEnvironmentConstants.DefaultServiceGroupName;
                }
                // For a group named "Main" the prefix is "serviceGroups.Main.", giving keys such
                // as "serviceGroups.Main.singleton".
                var prefix = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.", ServiceGroupsInfoKeyPart, groupName);
                // Boolean.ToString gives "True"/"False"; lowering yields "true"/"false".
                info.Add(new KeyValuePair<string, string>(prefix + SingletonInfoKeyPart,
                    serviceGroup.Singleton.ToString(CultureInfo.InvariantCulture).ToLowerInvariant()));
                info.Add(new KeyValuePair<string, string>(prefix + DefaultInstanceCountInfoKeyPart,
                    serviceGroup.DefaultInstanceCount.ToString(CultureInfo.InvariantCulture)));
                // The EnumMember value is used, so the reported start mode matches the name
                // StringEnumConverter writes to JSON.
                info.Add(new KeyValuePair<string, string>(prefix + StartModeInfoKeyPart,
                    GetEnumMemberAttrValue(serviceGroup.StartMode)));
                if (serviceGroup.EnvironmentVariables != null && 
                    serviceGroup.EnvironmentVariables.Any())
                {
                    // For example, variable PATH in group "Main" becomes
                    // "serviceGroups.Main.environmentVariables.PATH".
                    var envPrefix = string.Format(CultureInfo.InvariantCulture, "{0}{1}.", prefix, EnvironmentVariablesInfoKeyPart);
                    foreach (var kvp in serviceGroup.EnvironmentVariables)
                    {
                        info.Add(new KeyValuePair<string, string>(envPrefix + kvp.Key, kvp.Value));
                    }
                }

                if (serviceGroup.Properties != null &&
                    serviceGroup.Properties.Any())
                {
                    var propPrefix = string.Format(CultureInfo.InvariantCulture, "{0}{1}.", prefix, PropertiesInfoKeyPart);
                    foreach (var kvp in serviceGroup.Properties)
                    {
                        info.Add(new KeyValuePair<string, string>(propPrefix + kvp.Key, kvp.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="EnumMemberAttribute.Value"/> of an enum value.
        /// </summary>
        /// <param name="enumVal">The enum value that is being examined for its <see cref="EnumMemberAttribute.Value"/></param>
        protected static string GetEnumMemberAttrValue<T>(T enumVal)
        {
            var enumType = typeof(T);
            // A value with no named member, such as an undefined number or combined flags, has no
            // member to match. It falls back to ToString.
            var memberInfo = enumType.GetMember(enumVal.ToString());
            var attrs = memberInfo.FirstOrDefault()?.GetCustomAttributes(false).OfType<EnumMemberAttribute>();
            var firstAttr = attrs?.FirstOrDefault();
            return firstAttr == null ? enumVal.ToString() : firstAttr.Value;
        }

        /// <summary>
        /// Gets a value that is based on the original value where any occurrence of the
        /// placeholder substitution string is replaced with the predefined absolute path of the binary that is being depended upon.
        /// </summary>
        /// <param name="value"> The original value. </param>
        /// <param name="newValue">
        /// When this method returns, contains the modified value if changes were made.
        /// Otherwise, contains the original input value. This parameter is passed uninitialized.
        /// </param>
        /// <returns>
        /// <c>true</c> if the new value is different from the original value; otherwise, <c>false</c>.
        /// </returns>
        protected bool TryReplacePlaceholderPaths(string value, out string newValue)
        {
            // For null or empty input, newValue is null and the result is false.
            if (string.IsNullOrEmpty(value))
            {
                newValue = null;
                return false;
            }

            newValue = null;

            // Mappings are applied in turn to the already-replaced value, so text inserted by one
            // mapping is also searched for later keys. For example, "%BIN%\x.exe" with %BIN%
            // mapped to "C:\App" becomes "C:\App\x.exe".
            foreach (var mapping in _pathReplacementMap)
            {
                // Contains and Replace are ordinal and case-sensitive; Replace substitutes every
                // occurrence.
                if (!value.Contains(mapping.Key))
                {
                    continue;
                }

                newValue = value = value.Replace(mapping.Key, mapping.Value.Invoke());
            }

            return newValue != null;
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Replaces the placeholder path information in the given dictionary.
        /// </summary>
        /// <param name="dictionary">
        /// The dictionary containing placeholder path information.
        /// </param>
        private void ReplaceDictionaryPlaceholderPaths(Dictionary<string, string> dictionary)
        {
            // Changes are collected first and written after the loop, so the dictionary is not
            // modified while it is being enumerated.
            Dictionary<string, string> newValues = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> item in dictionary)
            {
                string newValue;
                if (TryReplacePlaceholderPaths(item.Value, out newValue))
                {
                    newValues[item.Key] = newValue;
                }
            }

            foreach (KeyValuePair<string, string> item in newValues)
            {
                dictionary[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Replaces the placeholder path information in the given array of initializers.
        /// </summary>
        /// <param name="initializers">
        /// The array of initializers containing placeholder path information.
        /// </param>
        private void ReplaceInitializerPlaceholderPaths(List<ServiceInitializer> initializers)
        {
            foreach (ServiceInitializer initializer in initializers)
            {
                // Null initializer entries are skipped.
                if (initializer == null)
                {
                    continue;
                }
                string newValue;
                // Path and Arguments are replaced independently; either, both or neither may
                // change.
                if (TryReplacePlaceholderPaths(initializer.Path, out newValue))
                {
                    initializer.Path = newValue;
                }

                if (TryReplacePlaceholderPaths(initializer.Arguments, out newValue))
                {
                    initializer.Arguments = newValue;
                }
            }
        }

        /// <summary>
        /// Creates a Postgres database arguments string with the supplied database path
        /// </summary>
        /// <param name="databasePath"> The path to the database data, or null or empty for the default location. </param>
        /// <returns> The arguments string for the Postgres service. </returns>
        private string CreatePostgresArguments(string databasePath)
        {
            if (string.IsNullOrEmpty(databasePath))
            {
                // A null or empty path selects PostgreSQLDatabase under the application data
                // directory.
                databasePath = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "PostgreSQLDatabase");
            }

            // Embedded quotes are stripped so the path can be wrapped in one pair: C:\Data becomes
            // -D "C:\Data".
            databasePath = databasePath.Replace("\"", string.Empty);
            return string.Concat("-D \"", databasePath, "\"");
        }
        #endregion
    }
}
