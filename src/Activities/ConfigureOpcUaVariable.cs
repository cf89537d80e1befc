/*
 * Exposes the generic configuration activity for the base OpcUaVariable type as a plugin, for
 * variables that need none of the more specific item types.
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
    /// Like its siblings, it returns true only when an enclosing configuration property was found.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUAVariableConfigDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("ConfigureOpcUaVariable")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "C4FFD982-3565-4E0B-91EA-A1EBD20667A2")]
    [ExportMetadata("Type", typeof(ConfigureOpcUaVariable))]
    [ExportMetadata("Name", "ConfigureOpcUaVariable")]
    [ExportMetadata("Description", "OPC UA Variable Configuration")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class ConfigureOpcUaVariable : ConfigureOPCUAVariable<OpcUaVariable>, ICyvivexPlugin
    {
    }
}
