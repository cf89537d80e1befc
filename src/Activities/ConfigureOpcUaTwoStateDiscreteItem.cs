/*
 * Exposes the generic configuration activity for OpcUaTwoStateDiscreteItem as a plugin, adding a
 * variable entry of that type to the configuration of the enclosing CreateOPCUAConnection.
 */
using System;
using System.Activities;
using System.ComponentModel.Composition;
using CYVIVEX.Injection;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using CYVIVEX.WorkflowBase.Attributes;
using CYVIVEX.WorkflowBase.Services;

namespace CYVIVEX.Interface.Module.OPCUA.Activities
{
    /// <summary>
    /// The variable is addressed by either BrowsePath or NodeID, since the two arguments sit in
    /// separate overload groups, and the entry is typed through the generic argument.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUAVariableConfigDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("ConfigureOpcUaTwoStateDiscreteItem")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "142735BF-E6AA-439B-90C5-964C6C1BBA41")]
    [ExportMetadata("Type", typeof(ConfigureOpcUaTwoStateDiscreteItem))]
    [ExportMetadata("Name", "ConfigureOpcUaTwoStateDiscreteItem")]
    [ExportMetadata("Description", "OPC UA Variable Configuration for 2 state discret items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class ConfigureOpcUaTwoStateDiscreteItem : ConfigureOPCUAVariable<OpcUaTwoStateDiscreteItem>, ICyvivexPlugin
    {
    }
}
