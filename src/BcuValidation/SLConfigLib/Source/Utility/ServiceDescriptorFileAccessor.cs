/*
 * Wraps a deserialized single-service descriptor document, whose service groups carry the settings
 * the shared base accessor edits. Parse rejects text without at least one group, so the base
 * always has a first group to work on. Serialize writes the whole document back. Info flattening
 * adds the descriptor's name, version, start type and dependencies ahead of the group entries.
 * Placeholder replacement extends the base pass to the command and arguments of a liveness probe.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Properties;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Accessor for the service descriptor file fields
    /// </summary>
    internal class ServiceDescriptorFileAccessor : ServiceDescriptorAccessor
    {
        /// <summary>
        /// Mirrors the file's top level, where the descriptor sits under a single property;
        /// serializing this wrapper keeps that outer shape.
        /// </summary>
        private class ServiceDescriptorFile
        {
            public ServiceDescriptor ServiceDescriptor { get; set; }
        }
        private readonly ServiceDescriptorFile _serviceDescriptorFile;

        public static ServiceDescriptorFileAccessor Parse(string contents, IReadOnlyDictionary<string, Func<string>> pathReplacementMap)
        {
            var file = JsonConvert.DeserializeObject<ServiceDescriptorFile>(
                contents,
                ServiceDescriptorAccessor.DeserializerSettings);
            // Null text, a missing descriptor, a missing group list or an empty one all make the
            // comparison false and end up here.
            if (!(file?.ServiceDescriptor?.ServiceGroups?.Count > 0))
            {
                throw new SkylineException(string.Format(CultureInfo.InvariantCulture, SLConfigLibLocalizedStrings.InvalidServiceDescriptor, SLConfigLibLocalizedStrings.NoServiceGroupsFound));
            }
            return new ServiceDescriptorFileAccessor(file, pathReplacementMap);
        }
        public ServiceDescriptor ServiceDescriptor => _serviceDescriptorFile.ServiceDescriptor;

        protected override ServiceGroup ServiceGroup
        {
            // Index 0 is safe because Parse refused documents with no groups.
            get { return _serviceDescriptorFile.ServiceDescriptor.ServiceGroups[0]; }
        }
        public override string Serialize()
        {
            return JsonConvert.SerializeObject(
                _serviceDescriptorFile,
                ServiceDescriptorAccessor.SerializerSettings);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1308", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public override void GetServiceDescriptorInfo(List<KeyValuePair<string, string>> info)
        {
            info.Add(new KeyValuePair<string, string>(NameInfoKeyPart, ServiceDescriptor.Name));
            info.Add(new KeyValuePair<string, string>(VersionInfoKeyPart, ServiceDescriptor.Version));
            info.Add(new KeyValuePair<string, string>(StartTypeInfoKeyPart, GetEnumMemberAttrValue(ServiceDescriptor.StartType)));

            if (ServiceDescriptor.DependsOn != null)
            {
                foreach (var dependency in ServiceDescriptor.DependsOn)
                {
                    // Keys for each dependency share a prefix made of the dependency key part, the
                    // dependency name and a dot. A dependency named Db yields two keys: that
                    // prefix plus the version key part, and that prefix plus the same-node key
                    // part.
                    var keyPrefix = string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}.{1}.",
                        DependsOnInfoKeyPart,
                        dependency.Name);
                    info.Add(new KeyValuePair<string, string>(
                        keyPrefix + VersionInfoKeyPart,
                        dependency.Version));
                    // The flag becomes lowercase text, so true is stored as "true" rather than
                    // "True".
                    info.Add(new KeyValuePair<string, string>(
                        keyPrefix + OnSameNodeInfoKeyPart,
                        dependency
                            .OnSameNode
                            .ToString(CultureInfo.InvariantCulture)
                            .ToLowerInvariant()));
                }
            }

            AddServiceGroupInfo(ServiceDescriptor.ServiceGroups, info);
        }

        public override void ReplacePlaceholderPaths()
        {
            base.ReplacePlaceholderPaths();

            object probeObject = null;
            // Only the probe keyed LivenessProbe is touched. A descriptor with no probe table, or
            // with no such entry, skips the pass, since a null table makes the condition fall back
            // to false.
            if (ServiceDescriptor.Probes?.TryGetValue("LivenessProbe", out probeObject) ?? false)
            {
                ReplacePathsInCommandProbe(probeObject);
            }
        }

        private void ReplacePathsInCommandProbe(object probeObject)
        {
            // Probes hold raw JSON values; a probe that is not a JSON object is left unchanged.
            var probe = probeObject as JObject;
            if (probe == null)
            {
                return;
            }

            // Each property is offered to both handlers, and each handler ignores names it does
            // not own, so the command and arguments are found in any order and any letter case.
            foreach (JProperty property in probe.Properties())
            {
                ReplacePathsInCommand(property, probe);
                ReplacePathsInArguments(property, probe);
            }
        }

        private void ReplacePathsInCommand(JProperty property, JObject probe)
        {
            string propertyName = property.Name;
            if (propertyName.ToUpperInvariant() != "COMMAND")
            {
                return;
            }

            // A value that cannot be read as text aborts the whole pass with the invalid-probe
            // error; the value is rewritten only when a placeholder was actually replaced.
            string command = ParseString(probe[propertyName]);

            if (TryReplacePlaceholderPaths(command, out string updatedValue))
            {
                probe[propertyName] = updatedValue;
            }
        }

        private void ReplacePathsInArguments(JProperty property, JObject probe)
        {
            string propertyName = property.Name;
            if (propertyName.ToUpperInvariant() != "ARGUMENTS")
            {
                return;
            }

            // Arguments must be a JSON array, and each element is replaced in place, so the array
            // stays attached to the probe and is serialized with the edits.
            JArray arguments = ParseArray(probe[propertyName]);
            for (int i = 0; i < arguments.Count; i++)
            {
                string argument = ParseString(arguments[i]);

                if (TryReplacePlaceholderPaths(argument, out string updatedValue))
                {
                    arguments[i] = updatedValue;
                }
            }
        }

        private static string ParseString(JToken token)
        {
            try
            {
                // The explicit JToken-to-string conversion throws ArgumentException for objects,
                // arrays and other non-text tokens; that becomes the localized invalid-probe
                // error, with the original as inner exception.
                return (string)token;
            }
            catch (ArgumentException inner)
            {
                throw CreateInvalidProbeException(inner);
            }
        }

        private static JArray ParseArray(JToken token)
        {
            try
            {
                // A plain cast, so a token of any other JSON type raises InvalidCastException,
                // which is converted the same way.
                return (JArray)token;
            }
            catch (InvalidCastException inner)
            {
                throw CreateInvalidProbeException(inner);
            }
        }

        private static SkylineException CreateInvalidProbeException(Exception inner)
        {
            return new SkylineException(
                string.Format(CultureInfo.InvariantCulture, SLConfigLibLocalizedStrings.InvalidServiceDescriptor, SLConfigLibLocalizedStrings.InvalidLivenessProbe),
                inner);
        }

        /// <summary>
        /// Private so instances come only from Parse, after its group check.
        /// </summary>
        private ServiceDescriptorFileAccessor(ServiceDescriptorFile serviceDescriptorFile, IReadOnlyDictionary<string, Func<string>> pathReplacementMap)
            : base(pathReplacementMap)
        {
            _serviceDescriptorFile = serviceDescriptorFile;
        }
    }
}
