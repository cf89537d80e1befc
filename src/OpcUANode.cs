using Opc.Ua;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// A node managed by an OPC UA client
    /// </summary>
    public class OpcUaNode
    {
        #region Default Nodes
        /// <summary>
        /// the root folder.
        /// </summary>
        public static readonly OpcUaNode RootFolder = new OpcUaNode { NodeId = ObjectIds.RootFolder };

        /// <summary>
        /// the objects folder.
        /// </summary>
        public static readonly OpcUaNode ObjectsFolder = new OpcUaNode { NodeId = ObjectIds.ObjectsFolder };

        /// <summary>
        /// the server object.
        /// </summary>
        public static readonly OpcUaNode ServerFolder = new OpcUaNode { NodeId = ObjectIds.Server };

        /// <summary>
        /// the types folder.
        /// </summary>
        public static readonly OpcUaNode TypesFolder = new OpcUaNode { NodeId = ObjectIds.TypesFolder };

        /// <summary>
        /// the views folder.
        /// </summary>
        public static readonly OpcUaNode ViewsFolder = new OpcUaNode { NodeId = ObjectIds.ViewsFolder };

        /// <summary>
        /// the objects types folder.
        /// </summary>
        public static readonly OpcUaNode ObjectTypesFolder = new OpcUaNode { NodeId = ObjectIds.ObjectTypesFolder };

        /// <summary>
        /// the variable datatype folder.
        /// </summary>
        public static readonly OpcUaNode VariableTypesFolder = new OpcUaNode { NodeId = ObjectIds.VariableTypesFolder };

        /// <summary>
        /// the reference type folder.
        /// </summary>
        public static readonly OpcUaNode ReferenceTypesFolder = new OpcUaNode { NodeId = ObjectIds.ReferenceTypesFolder };

        /// <summary>
        /// the event types folder.
        /// </summary>
        public static readonly OpcUaNode EventTypesFolder = new OpcUaNode { NodeId = ObjectIds.EventTypesFolder };
        #endregion Default Nodes

        #region Public Properties

        /// <summary>
        /// the node id associated with the node.
        /// </summary>
        public ExpandedNodeId NodeId { get; set; }

        /// <summary>
        /// the browse name associated with the node.
        /// </summary>
        public string BrowseName { get; set; }

        /// <summary>
        /// the display name associated with the node.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Flag that indicates whether the node is a variable.
        /// </summary>
        public bool IsVariable { get => false; }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Initializes the node object.
        /// </summary>
        public OpcUaNode() { }
        #endregion Constructors

        /// <summary>
        /// The display name, as the designer's node tree shows the node.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }



    }
}
