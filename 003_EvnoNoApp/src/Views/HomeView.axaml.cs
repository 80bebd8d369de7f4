using Avalonia.Controls;
using Avalonia.Input;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Wire the announcement body's custom-anchor delegate at the View
    /// layer. The body lives in this View's XAML so the click handler is
    /// constructed in code-behind (a delegate cannot be expressed in XAML),
    /// rather than in the ViewModel. VM stays pure UI state +
    /// directive dispatch; the click gesture is View-owned.
    /// </summary>
    private void WireAnnouncementLinks()
    {
        var body = this.FindControl<Controls.RichTextBlock>("AnnouncementBody");
        // Without the named body, links stay unwired.
        if (body is null) return;
        body.LinkHandler = url =>
        {
            // DataContext is read at click time, so a swapped announcement still routes to its own
            // command.
            if (body.DataContext is AnnouncementViewModel vm)
                vm.OpenLinkCommand.Execute(url);
        };
    }

    private void OnInstallTilePressed(object? sender, PointerPressedEventArgs e)
    {
        // Forward to the view-model's install-flow signal.
        if (DataContext is HomeViewModel vm) vm.ShowInstallRequested?.Invoke();
    }

    public HomeView()
    {
        InitializeComponent();
        // Wiring on attach rather than right after InitializeComponent means it reruns each time
        // the view re-enters the tree; the handler is replaced, not added to.
        AttachedToVisualTree += (_, _) => WireAnnouncementLinks();
    }
}
