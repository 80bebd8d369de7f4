using Avalonia.Controls;
using Avalonia.Interactivity;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views
{
    public partial class DevicesView : UserControl
    {
        public DevicesView()
        {
            // Compiled bindings in the markup expect a DevicesViewModel as DataContext.
            InitializeComponent();
        }

        // The row's MAC box sits beside this button; SetMacAddressCommand takes the row and the text.
        private void OnSaveMacAddress(object? sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: DeviceRowViewModel row, Parent: StackPanel panel } && DataContext is DevicesViewModel devices)
            {
                devices.SetMacAddressCommand.Execute((row, panel.Children.OfType<TextBox>().First().Text));
            }
        }
    }
}
