/*
 * Loads the scope designer's XAML layout; the constructor does nothing beyond InitializeComponent,
 * so its behavior comes from the markup.
 */
namespace CYVIVEX.Interface.Module.OPCUA.Designers
{
    using System.Activities.Presentation.Model;
    using System.Activities.Presentation.View;
    using System.Windows.Markup;

    /// <summary>
    /// Interaction logic for OpcUaScopeDesigner.xaml
    /// </summary>
    public partial class OPCUAScopeDesigner
    {
        public OPCUAScopeDesigner()
        {
            this.InitializeComponent();
        }

        

    }
}
