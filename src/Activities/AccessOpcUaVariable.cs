/*
 * Three plugin activity types, each binding the generic AccessOPCUAVariable base to one OPC UA
 * variable kind: plain variable, two-state discrete item or multi-state discrete item. Each is
 * exported as an ICyvivexPlugin with its own metadata ID, type, name and description. All three
 * share the same category and designer. Their constructors add no behaviour, so reading, writing
 * and editing all come from the base class and the designer.
 */
using System.ComponentModel.Composition;
using CYVIVEX.Injection;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using CYVIVEX.WorkflowBase.Attributes;

namespace CYVIVEX.Interface.Module.OPCUA.Activities
{
    /// <summary>
    /// Plugin for ordinary OPC UA variables. The Type metadata must name this class so the plugin
    /// host can create it.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUADefaultDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("AccessOpcUaVariable")]

    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "E62496B9-046D-4137-8CD1-6F96278E55C0")]
    [ExportMetadata("Type", typeof(AccessOpcUaVariable))]
    [ExportMetadata("Name", "AccessOpcUaVariable")]
    [ExportMetadata("Description", "General OPC UA Variable Access")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class AccessOpcUaVariable : AccessOPCUAVariable<OpcUaVariable>, ICyvivexPlugin
    {
        /// <summary>
        /// All setup is left to the base constructor.
        /// </summary>
        public AccessOpcUaVariable() : base()
        {
        }
    }

    /// <summary>
    /// Plugin for two-state discrete items. Its metadata ID differs from the other two exports so
    /// the host can tell them apart.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUADefaultDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("AccessOpcUaTwoStateDiscreteItem")]

    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "0AD8DC0C-800F-4A23-8A10-53A809728781")]
    [ExportMetadata("Type", typeof(AccessOpcUaTwoStateDiscreteItem))]
    [ExportMetadata("Name", "AccessOpcUaTwoStateDiscreteItem")]
    [ExportMetadata("Description", "OPC UA Variable Access for 2 state discret items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class AccessOpcUaTwoStateDiscreteItem : AccessOPCUAVariable<OpcUaTwoStateDiscreteItem>, ICyvivexPlugin
    {
        /// <summary>
        /// All setup is left to the base constructor.
        /// </summary>
        public AccessOpcUaTwoStateDiscreteItem() : base()
        {
        }
    }

    /// <summary>
    /// Plugin for multi-state discrete items. It is registered like the other two, with its own
    /// metadata ID.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUADefaultDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("AccessOpcUaMultiStateDiscreteItem")]

    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "F5498DD0-E97B-420A-A97A-807588CC5A9C")]
    [ExportMetadata("Type", typeof(AccessOpcUaMultiStateDiscreteItem))]
    [ExportMetadata("Name", "AccessOpcUaMultiStateDiscreteItem")]
    [ExportMetadata("Description", "OPC UA Variable Access for multi state discret items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class AccessOpcUaMultiStateDiscreteItem: AccessOPCUAVariable<OpcUaMultiStateDiscreteItem>, ICyvivexPlugin
    {
        /// <summary>
        /// All setup is left to the base constructor.
        /// </summary>
        public AccessOpcUaMultiStateDiscreteItem() : base()
        {
        }
    }
}
