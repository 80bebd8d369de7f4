using System.Windows.Input;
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

        private void OnSaveMacAddress(object? sender, RoutedEventArgs e) => Submit(sender, devices => devices.SetMacAddressCommand);

        // An empty name clears the alias, and the row shows its machine name again.
        private void OnRename(object? sender, RoutedEventArgs e) => Submit(sender, devices => devices.RenameCommand);

        // The row's box sits beside this button; the command takes the row and the text.
        private void Submit(object? sender, Func<DevicesViewModel, ICommand> command)
        {
            if (sender is Button { DataContext: DeviceRowViewModel row, Parent: StackPanel panel } && DataContext is DevicesViewModel devices)
            {
                command(devices).Execute((row, panel.Children.OfType<TextBox>().First().Text));
            }
        }
    }
}
