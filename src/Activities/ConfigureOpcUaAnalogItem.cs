/*
 * Exposes the generic configuration activity for OpcUaAnalogItem as a plugin; it records an entry
 * with that type into the property that CreateOPCUAConnection reads when it builds the connection.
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
    /// Validation fails unless this activity sits somewhere inside a CreateOPCUAConnection, because
    /// only that parent provides the configuration property.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUAVariableConfigDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("ConfigureOpcUaAnalogItem")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "BD4648B9-EA9F-4D53-AB9E-13A2483D0B18")]
    [ExportMetadata("Type", typeof(ConfigureOpcUaAnalogItem))]
    [ExportMetadata("Name", "ConfigureOpcUaAnalogItem")]
    [ExportMetadata("Description", "OPC UA Variable Configuration for Analog items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class ConfigureOpcUaAnalogItem : ConfigureOPCUAVariable<OpcUaAnalogItem>, ICyvivexPlugin
    {
    }
}
