// Stand-in for the WPF activity designers in src/Designers (*.xaml, *.xaml.cs), which build only
// where WPF and System.Activities.Presentation do. It is compiled into the main assembly so that
// the activities' Designer attributes name a type; these classes draw nothing.

namespace CYVIVEX.Interface.Module.OPCUA.Designers
{
    public class OPCUAConnectionDesigner { }

    public class OPCUAScopeDesigner { }

    public class OPCUAVariableConfigDesigner { }

    public class OPCUADefaultDesigner { }
}

// The activities import this platform namespace but use nothing in it.
namespace CYVIVEX.WorkflowBase.Services { }
