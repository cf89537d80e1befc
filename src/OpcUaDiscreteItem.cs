using System.Security.Cryptography.X509Certificates;
using Opc.Ua;
using CYVIVEX.Interface.Module.OPCUA.Client;
using CYVIVEX.Interface.Module.OPCUA.Helpers;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// Represents an OPC discrete item.
    /// </summary>
    public class OpcUaDiscreteItem : OpcUaVariable
    {
        #region ctr
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="browseName">the browse path</param>
        public OpcUaDiscreteItem(string browseName)
            : base(browseName)
        { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="nodeID">the node id</param>
        public OpcUaDiscreteItem(NodeId nodeID)
            : base(nodeID)
        { }
        #endregion ctr
    }
}
