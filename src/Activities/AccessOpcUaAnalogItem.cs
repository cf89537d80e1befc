/*
 * Exposes the generic access activity, closed over OpcUaAnalogItem, as a plugin; a null Value
 * reads the item through the connection, a non-null Value writes it along with status code and
 * timestamps.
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
    /// The MEF export and its metadata let the plugin host find this activity, and the empty body
    /// adds nothing to the base class.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUADefaultDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("AccessOpcUaAnalogItem")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "06ED87F2-D400-4DF8-9361-12EBD307B7CC")]
    [ExportMetadata("Type", typeof(AccessOpcUaAnalogItem))]
    [ExportMetadata("Name", "AccessOPCUaAnalogItem")]
    [ExportMetadata("Description", "OPC UA Variable Access for Analog items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class AccessOpcUaAnalogItem : AccessOPCUAVariable<OpcUaAnalogItem>, ICyvivexPlugin
    {
    }
}
