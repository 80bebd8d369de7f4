using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using EvnoNo.App.CompiledAvaloniaXaml;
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

    /// <summary>The card for each viewer connected to this machine (HomeView.4).</summary>
    public static readonly IDataTemplate IncomingSessionTemplate =
        new FuncDataTemplate<IncomingSessionViewModel>((_, _) => BuildActiveSessionCard(null!), supportsRecycling: true);

    /// <summary>The card for each session this machine has open to another one (HomeView.5).</summary>
    public static readonly IDataTemplate OutgoingSessionTemplate =
        new FuncDataTemplate<OutgoingSessionViewModel>((_, _) => (Control)XamlClosure_5.Build_4(null!), supportsRecycling: true);

    private partial class XamlClosure_5
    {
        private static XamlIlContext.Context<HomeView> CreateContext(IServiceProvider? serviceProvider) => new(serviceProvider);
    }

    public HomeView()
    {
        InitializeComponent();
        // Wiring on attach rather than right after InitializeComponent means it reruns each time
        // the view re-enters the tree; the handler is replaced, not added to.
        AttachedToVisualTree += (_, _) => WireAnnouncementLinks();
    }
}
