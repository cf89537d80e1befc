using CYVIVEX.LiveValues;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// interface of OPC Data point configuration
    /// </summary>
    public interface IOPCDataPointConfiguration : IDataPointConfiguration
    {
        /// <summary>
        /// the browsename of the OPCUA data point
        /// </summary>
        string BrowseName { get;}

        /// <summary>
        /// the node id
        /// </summary>
        string NodeId { get; }

        /// <summary>
        /// the variable that can be read and written to
        /// </summary>
        OpcUaVariable OpcUaVariable { get; }

        /// <summary>
        /// is the data point registered
        /// </summary>
        bool Registered { get; set; }
    }
}
