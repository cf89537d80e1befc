/*
 * Builds the variable configuration designer by loading its XAML layout through
 * InitializeComponent, with no further code of its own.
 */
namespace CYVIVEX.Interface.Module.OPCUA.Designers
{
    using System.Activities.Presentation.Model;
    using System.Activities.Presentation.View;

    /// <summary>
    /// Interaction logic for OpcUaVariableConfigDesigner.xaml
    /// </summary>
    public partial class OPCUAVariableConfigDesigner
    {
        public OPCUAVariableConfigDesigner()
        {
            this.InitializeComponent();
        }

      

    }
}
