/*
 * Exposes the generic configuration activity for OpcUaMultiStateDiscreteItem as a plugin, adding a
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
    /// With no Interval, or a zero Interval, the base class stores a publishing interval of one
    /// second, so a subscribed entry always has a nonzero interval.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUAVariableConfigDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("ConfigureOpcUaMultiStateDiscreteItem")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "8C313E41-B671-42BD-A2C9-14641518BAAA")]
    [ExportMetadata("Type", typeof(ConfigureOpcUaMultiStateDiscreteItem))]
    [ExportMetadata("Name", "ConfigureOpcUaMultiStateDiscreteItem")]
    [ExportMetadata("Description", "OPC UA Variable Configuration for multistate discret items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class ConfigureOpcUaMultiStateDiscreteItem : ConfigureOPCUAVariable<OpcUaMultiStateDiscreteItem>, ICyvivexPlugin
    {
    }
}
