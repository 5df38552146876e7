// Stand-in for NI's NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages: the contracts of a
// service descriptor, written from their callers in src/.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// How the Service Manager starts a service.
    /// </summary>
    public enum StartType
    {
        /// <summary>
        /// Started with the Service Manager.
        /// </summary>
        [EnumMember(Value = "automatic")]
        Automatic,

        /// <summary>
        /// Started on request.
        /// </summary>
        [EnumMember(Value = "manual")]
        Manual,

        /// <summary>
        /// Never started.
        /// </summary>
        [EnumMember(Value = "disabled")]
        Disabled,
    }

    /// <summary>
    /// How the instances of a service group are started.
    /// </summary>
    public enum StartMode
    {
        /// <summary>
        /// Started with the service.
        /// </summary>
        [EnumMember(Value = "automatic")]
        Automatic,

        /// <summary>
        /// Started on request.
        /// </summary>
        [EnumMember(Value = "manual")]
        Manual,
    }

    /// <summary>
    /// A service and the groups of processes that it runs.
    /// </summary>
    public class ServiceDescriptor
    {
        /// <summary>
        /// Gets or sets the service's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the service's version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets how the service is started.
        /// </summary>
        public StartType StartType { get; set; }

        /// <summary>
        /// Gets or sets the services that this one depends on.
        /// </summary>
        public List<ServiceDependency> DependsOn { get; set; }

        /// <summary>
        /// Gets or sets the service's groups.
        /// </summary>
        public List<ServiceGroup> ServiceGroups { get; set; }

        /// <summary>
        /// Gets or sets the service's probes, by name.
        /// </summary>
        public Dictionary<string, object> Probes { get; set; }
    }

    /// <summary>
    /// A service that another one depends on.
    /// </summary>
    public class ServiceDependency
    {
        /// <summary>
        /// Gets or sets the name of the service depended on.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version of the service depended on.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the service depended on must run on the same node.
        /// </summary>
        public bool OnSameNode { get; set; }
    }

    /// <summary>
    /// A group of processes of a service.
    /// </summary>
    public class ServiceGroup
    {
        /// <summary>
        /// Gets or sets the group's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the group runs a single instance.
        /// </summary>
        public bool Singleton { get; set; }

        /// <summary>
        /// Gets or sets the number of instances started by default.
        /// </summary>
        public int DefaultInstanceCount { get; set; }

        /// <summary>
        /// Gets or sets how the group's instances are started.
        /// </summary>
        public StartMode StartMode { get; set; }

        /// <summary>
        /// Gets or sets the environment variables of the group's processes.
        /// </summary>
        public Dictionary<string, string> EnvironmentVariables { get; set; }

        /// <summary>
        /// Gets or sets the group's properties.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Gets or sets the programs run before the group starts.
        /// </summary>
        public List<ServiceInitializer> Initializers { get; set; }
    }

    /// <summary>
    /// A program run before a service group starts.
    /// </summary>
    public class ServiceInitializer
    {
        /// <summary>
        /// Gets or sets the program's path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the program's arguments.
        /// </summary>
        public string Arguments { get; set; }
    }
}
