/*
 * Exposes the generic access activity, closed over OpcUaDiscreteItem, as a plugin; the connection
 * comes from the Connection argument or else from the property set by an enclosing
 * CreateOPCUAScope.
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
    /// The empty body leaves all reading and writing to AccessOPCUAVariable&lt;T&gt;, and the
    /// export metadata only describes the plugin.
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUADefaultDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("AccessOpcUaDiscreteItem")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "711FFCBA-178C-40EE-8388-9165ADE72922")]
    [ExportMetadata("Type", typeof(AccessOpcUaDiscreteItem))]
    [ExportMetadata("Name", "AccessOpcUaDiscreteItem")]
    [ExportMetadata("Description", "OPC UA Variable Access for discret items")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class AccessOpcUaDiscreteItem : AccessOPCUAVariable<OpcUaDiscreteItem>, ICyvivexPlugin
    {
    }
}
