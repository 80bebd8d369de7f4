/*
 * Turns double-taps and the Enter key in a two-pane file view into commands on the
 * FileTransferViewModel held in DataContext. A double-tapped directory row runs the open command
 * for the pane whose list holds it. Enter in a focused path box runs that pane's refresh command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class TransfersView : UserControl
{
    public TransfersView()
    {
        InitializeComponent();
        AddHandler(InputElement.DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Bubble, handledEventsToo: false);
        // Tunnel routing lets this handler see Enter before the focused TextBox does.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not FileTransferViewModel vm || e.Source is not Control src)
            return;
        // Only directory rows are opened; other rows are ignored.
        if (src.DataContext is not FileRowViewModel fr || !fr.IsDirectory)
            return;
        // Climbs from the tapped element to its ListBox; taps outside any list do nothing.
        var list = src.FindAncestorOfType<ListBox>();
        if (list is null)
            return;

        // The pane is chosen by reference identity of the list's ItemsSource, so a list bound to
        // any other collection does nothing.
        if (ReferenceEquals(list.ItemsSource, vm.LocalFiles))
            vm.OpenLocalCommand.Execute(fr);
        else if (ReferenceEquals(list.ItemsSource, vm.RemoteFiles))
            vm.OpenRemoteCommand.Execute(fr);
    }

    // Enter inside a path box refreshes that pane.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not FileTransferViewModel vm)
            return;
        if (this.FindControl<TextBox>("LocalPathBox") is { IsFocused: true })
        {
            vm.RefreshLocalCommand.Execute(null);
            // Marking the key handled keeps it from travelling on down to the TextBox.
            e.Handled = true;
        }
        else if (this.FindControl<TextBox>("RemotePathBox") is { IsFocused: true })
        {
            vm.RefreshRemoteCommand.Execute(null);
            e.Handled = true;
        }
    }
}
