using Avalonia.Controls;

namespace EvnoNo.App.Views
{
    public partial class DevicesView : UserControl
    {
        public DevicesView()
        {
            // Compiled bindings in the markup expect a DevicesViewModel as DataContext.
            InitializeComponent();
        }
    }
}
