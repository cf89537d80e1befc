/*
 * Exposes the generic configuration activity for OpcUaDiscreteItem as a plugin; each run adds one
 * variable entry, typed OpcUaDiscreteItem, to the enclosing connection's configuration.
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
    /// Entries are collected while the parent's children run in order, and they are used only after
    /// its last child completes.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUAVariableConfigDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("ConfigureOpcUaDiscreteItem")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "8961DA82-24A1-478A-8878-1F766E257231")]
    [ExportMetadata("Type", typeof(ConfigureOpcUaDiscreteItem))]
    [ExportMetadata("Name", "ConfigureOpcUaDiscreteItem")]
    [ExportMetadata("Description", "OPC UA Variable Configuration for discret items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class ConfigureOpcUaDiscreteItem : ConfigureOPCUAVariable<OpcUaDiscreteItem>, ICyvivexPlugin
    {
    }
}
