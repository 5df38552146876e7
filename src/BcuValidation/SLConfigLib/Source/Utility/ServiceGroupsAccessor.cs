/*
 * Wraps a group manifest file, whose top level is a plain JSON array of service groups, for the
 * shared base accessor. Parse rejects null or empty arrays, the base edits the first group, info
 * flattening covers every group, and Serialize writes the whole list back in the same array shape.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Properties;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Accessor for the service group manifest file fields
    /// </summary>
    internal class ServiceGroupsAccessor : ServiceDescriptorAccessor
    {
        private readonly List<ServiceGroup> _groups;
        /// <summary>
        /// Index 0 exists because Parse refused empty lists.
        /// </summary>
        protected override ServiceGroup ServiceGroup => _groups[0];

        public static ServiceGroupsAccessor Parse(string contents, IReadOnlyDictionary<string, Func<string>> pathReplacementMap)
        {
            var groups = JsonConvert.DeserializeObject<List<ServiceGroup>>(
                contents,
                ServiceDescriptorAccessor.DeserializerSettings);
            if (!(groups?.Count > 0))
            {
                throw new SkylineException(string.Format(CultureInfo.InvariantCulture, SLConfigLibLocalizedStrings.InvalidServiceDescriptor, SLConfigLibLocalizedStrings.NoServiceGroupsFound));
            }
            return new ServiceGroupsAccessor(groups, pathReplacementMap);
        }

        public override string Serialize()
        {
            return JsonConvert.SerializeObject(
                _groups,
                ServiceDescriptorAccessor.SerializerSettings);
        }

        /// <summary>
        /// Unlike the single-descriptor accessor, there are no name, version or dependency entries
        /// here, so only group entries are added.
        /// </summary>
        public override void GetServiceDescriptorInfo(List<KeyValuePair<string, string>> info)
        {
            AddServiceGroupInfo(_groups, info);
        }

        /// <summary>
        /// Private so every instance comes through Parse and its non-empty check.
        /// </summary>
        private ServiceGroupsAccessor(List<ServiceGroup> groups, IReadOnlyDictionary<string, Func<string>> pathReplacementMap)
            : base(pathReplacementMap)
        {
            _groups = groups;
        }
    }
}
