/*
 * Code-behind of the OPCUADefaultDesigner view; its constructor only builds the layout defined in
 * the XAML.
 */
namespace CYVIVEX.Interface.Module.OPCUA.Designers
{
    using System.Activities.Presentation.Model;
    using System.Activities.Presentation.View;
    using System.Windows.Markup;

    /// <summary>
    /// Interaction logic for OpcUaDefaultDesigner.xaml
    /// </summary>
    public partial class OPCUADefaultDesigner
    {
        public OPCUADefaultDesigner()
        {
            this.InitializeComponent();
        }

        

    }
}
