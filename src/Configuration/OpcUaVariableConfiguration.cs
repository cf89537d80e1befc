namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    using System;
    using Opc.Ua;

    /// <summary>
    /// One variable entry. BrowsePath and NodeID are alternative ways to locate the same node.
    /// </summary>
    public sealed class OpcUaVariableConfiguration : IOpcUaConfigurationEntry
    {

        public String BrowsePath { get; set; }

        /// <summary>
        /// Specifies the NodeID of the variable relative to the folder specified.
        /// </summary>
        public NodeId NodeID { get; set; }

        /// <summary>
        /// Specifies whether the variable should automatically be read from the server
        /// once as part of client.Read() call.
        /// </summary>
        public bool AutoRead { get; set; }

        /// <summary>
        /// Specifies whether the variable should be automatically subscribed to on the
        /// server.
        /// </summary>
        public bool Subscribe { get; set; }

        /// <summary>
        /// Specifies the publishing interval to use if automatically subscribing to the variable.
        /// </summary>
        public TimeSpan PublishingInterval { get; set; }

        /// <summary>
        /// Specifies the type of the parameter that shoud be displayed on the connection
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Specifies the Index range of the value.
        /// If your OPC variable is an array you will need to fill this to read into the array.
        /// If no IndexRange is specified but the type has an array lenght > 0 
        /// the whole array will be read.
        /// </summary>
        public OpcUaIndexRange IndexRange { get; set; }
    }
}
