using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using EvnoNo.Agent.Client;
using EvnoNo.App;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;
using EvnoNo.App.Views;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>
/// The app as App.OnFrameworkInitializationCompleted joins it: the shell, the main window, the tray
/// menu, against a stand-in server. Shares the server tests' collection, which runs alone, because
/// the data folder is chosen through XDG_DATA_HOME.
/// </summary>
[Collection(nameof(StandInServerCollection))]
public sealed class AppShellTests
{
    /// <summary>Starts the app the way the desktop lifetime does and shows its window.</summary>
    private static (ClassicDesktopStyleApplicationLifetime Desktop, MainWindow Window, ShellViewModel Shell) Start()
    {
        // The headless session has already built this Application; initialisation is run again
        // under the desktop lifetime.
        var app = (EvnoNo.App.App)Application.Current!;
        var desktop = AppTestBuilder.Desktop;
        // The headless session sets up without a lifetime and then refuses a new one; the desktop
        // lifetime the tray and start-up work through is put in its place.
        typeof(Application).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Single(field => field.FieldType == typeof(IApplicationLifetime)).SetValue(app, desktop);
        app.OnFrameworkInitializationCompleted();
        // Initialisation sets the lifetime's main window, and its DataContext is the shell.
        var window = (MainWindow)desktop.MainWindow!;
        window.Show();
        return (desktop, window, (ShellViewModel)window.DataContext!);
    }

    private static async Task StopAsync(MainWindow window, ShellViewModel shell)
    {
        // AllowClose lets the Close that follows close the window.
        window.AllowClose();
        window.Close();
        await shell.ShutdownAsync();
        // StartedInBackground is static; it is reset so later starts show their window.
        Program_SetBackground(false);
    }

    private static void Program_SetBackground(bool value) =>
        typeof(EvnoNo.App.Program).GetProperty(nameof(EvnoNo.App.Program.StartedInBackground))!.SetValue(null, value);

    /// <summary>
    /// First throws if no matching control exists.
    /// </summary>
    private static T Find<T>(Visual root, string? name = null) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(control => name is null || control.Name == name);

    /// <summary>
    /// Menu positions used below: 0 status, 1 ID, 3 show/hide, 4 check for updates.
    /// </summary>
    private static NativeMenuItem TrayItem(int index) =>
        (NativeMenuItem)TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items[index];

    /// <summary>
    /// Raises the click the platform menu would deliver.
    /// </summary>
    private static void Click(NativeMenuItem item) => ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();

    [AvaloniaFact]
    public async Task StartOpensTheMainWindowOnHome_AndTrayStartKeepsItHidden()
    {
        await using var scope = await AppScope.StartAsync();
        var (_, window, shell) = Start();
        await AppScope.WaitForAsync(() => window.GetVisualDescendants().OfType<HomeView>().Any());
        Assert.True(window.IsVisible);
        Assert.Same(shell.Home, shell.CurrentPageModel);
        await StopAsync(window, shell);

        // A start marked as background keeps the window hidden and out of the taskbar.
        Program_SetBackground(true);
        var (_, hidden, hiddenShell) = Start();
        Assert.False(hidden.IsVisible);
        Assert.False(hidden.ShowInTaskbar);
        await StopAsync(hidden, hiddenShell);
    }

    [AvaloniaFact]
    public async Task ComesOnlineAnonymously_ShowingItsIdAndOnline()
    {
        await using var scope = await AppScope.StartAsync();
        var (_, window, shell) = Start();
        await AppScope.OnlineAsync(shell);
        await AppScope.WaitForAsync(() => Find<TextBlock>(window, "OwnId").Text == shell.NumericId);

        // The ID is exactly nine digits.
        Assert.Matches("^[0-9]{9}$", shell.NumericId);
        Assert.Equal(Localizer.Get("Online"), Find<TextBlock>(window, "OnlineStatus").Text);
        await StopAsync(window, shell);
    }

    [AvaloniaFact]
    public async Task TrayMenu_StatusAndId_CopyId_ShowHide_CheckForUpdates()
    {
        await using var scope = await AppScope.StartAsync();
        var (_, window, shell) = Start();
        await AppScope.OnlineAsync(shell);

        Assert.Equal("EvnoNo · " + Localizer.Get("Online"), TrayItem(0).Header);
        Assert.Equal(Localizer.Get("YourId") + ": " + shell.NumericId, TrayItem(1).Header);

        // Clicking the ID line copies the ID to the clipboard.
        Click(TrayItem(1));
        await AppScope.WaitForAsync(() => true);
        Assert.Equal(shell.NumericId, await window.Clipboard!.TryGetTextAsync());

        Click(TrayItem(3));
        Assert.False(window.IsVisible);
        // The same item toggles: hide, then show again.
        Click(TrayItem(3));
        Assert.True(window.IsVisible);
        // Back from the tray, the window does not contact the server a second time.
        Assert.False(shell.IsBusy);

        Click(TrayItem(4));
        var update = Assert.IsType<UpdateViewModel>(shell.Modal);
        await AppScope.WaitForAsync(() => update.IsUpToDate);

        // Quit is left out here: the lifetime's shutdown ends the test session's dispatcher too.
        await StopAsync(window, shell);
    }

    [AvaloniaFact]
    public async Task SidebarReachesEveryPage()
    {
        await using var scope = await AppScope.StartAsync();
        var (_, window, shell) = Start();
        var pages = new Dictionary<ShellPage, Type>
        {
            [ShellPage.Devices] = typeof(DevicesView),
            [ShellPage.Transfers] = typeof(TransfersView),
            [ShellPage.Sessions] = typeof(HistoryView),
            [ShellPage.Recordings] = typeof(RecordingsView),
            [ShellPage.Invitations] = typeof(InvitationsView),
            [ShellPage.Settings] = typeof(SettingsView),
            [ShellPage.Home] = typeof(HomeView),
        };
        // Only visible buttons that take a ShellPage count; Single fails if a page has none or
        // more than one.
        var sidebar = window.GetVisualDescendants().OfType<Button>()
            .Where(button => button.CommandParameter is ShellPage && button.IsVisible).ToList();
        // Home is listed last because the window starts there; checking it first would pass
        // without navigating.
        foreach (var (page, view) in pages)
        {
            var button = sidebar.Single(candidate => (ShellPage)candidate.CommandParameter! == page);
            button.Command!.Execute(button.CommandParameter);
            await AppScope.WaitForAsync(() => window.GetVisualDescendants().Any(view.IsInstanceOfType));
            Assert.Equal(page, shell.CurrentPage);
        }
        await StopAsync(window, shell);
    }
}
