using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using EvnoNo.Agent.Client;
using EvnoNo.App.Views;
using EvnoNo.App.ViewModels;
using EvnoNo.Protocol.Messages;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>Home and Settings of a shell that came online against the stand-in server.</summary>
[Collection(nameof(StandInServerCollection))]
public sealed class HomeAndSettingsTests
{
    private static async Task<(MainWindow Window, ShellViewModel Shell)> OnlineAsync()
    {
        // Built without InitialiseAsync; OnlineAsync waits until the shell is online.
        var shell = new ShellViewModel();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        await AppScope.OnlineAsync(shell);
        return (window, shell);
    }

    private static async Task StopAsync(MainWindow window, ShellViewModel shell)
    {
        window.AllowClose();
        window.Close();
        await shell.ShutdownAsync();
    }

    [AvaloniaFact]
    public async Task Home_IdAndPassword_Copy_NewPassword_AcceptOnOff_AddressBook()
    {
        await using var scope = await AppScope.StartAsync();
        var (window, shell) = await OnlineAsync();
        var home = shell.Home;
        // Reads the shown text of the named TextBlock; First throws if none is found.
        var text = (string name) => window.GetVisualDescendants().OfType<TextBlock>().First(block => block.Name == name).Text;
        Assert.Equal(shell.NumericId, text("OwnId"));
        Assert.Equal(shell.SessionPassword, text("SessionPassword"));
        Assert.False(string.IsNullOrEmpty(shell.SessionPassword));

        string? copied = null;
        home.CopyRequested += value => copied = value;
        home.CopyOwnIdCommand.Execute(null);
        Assert.Equal(shell.NumericId, copied);
        home.CopySessionPasswordCommand.Execute(null);
        Assert.Equal(shell.SessionPassword, copied);

        var before = shell.SessionPassword;
        // A new password replaces the old one, and the view follows.
        shell.RegenerateSessionPasswordCommand.Execute(null);
        Assert.NotEqual(before, shell.SessionPassword);
        await AppScope.WaitForAsync(() => text("SessionPassword") == shell.SessionPassword);

        // Accepting connections is on from the start (StartHostOnLaunch); the switch turns it off and on.
        var accept = window.GetVisualDescendants().OfType<ToggleSwitch>().Single(toggle => toggle.Name == "AcceptConnections");
        Assert.True(shell.IsHosting);
        accept.Command!.Execute(null);
        await AppScope.WaitForAsync(() => !shell.IsHosting && accept.IsChecked == false);
        accept.Command!.Execute(null);
        await AppScope.WaitForAsync(() => shell.IsHosting && accept.IsChecked == true);

        // Touch records a recent connection; Refresh makes Home show it.
        shell.AddressBook.Touch("123456789", "Office", "Linux");
        await home.RefreshAsync();
        var recent = Assert.Single(home.Recent);
        Assert.Equal("Office", recent.DisplayName);
        // Favouriting the recent entry adds it to Favourites by its target ID.
        home.ToggleFavouriteCommand.Execute(recent);
        Assert.Equal("123456789", Assert.Single(home.Favourites).Target);
        await StopAsync(window, shell);
    }

    [AvaloniaFact]
    public async Task Settings_EverySectionSavesAndReloads()
    {
        await using var scope = await AppScope.StartAsync();
        var (window, shell) = await OnlineAsync();
        shell.Navigate(ShellPage.Settings);
        await AppScope.WaitForAsync(() => window.GetVisualDescendants().OfType<SettingsView>().Any());
        var settings = shell.SettingsPage;

        settings.MinimiseToTray = false;                  // Install
        settings.DisplayName = "Test desk";               // Interface
        settings.InteractiveAlwaysReject = true;          // Security
        settings.PrivacyBlankScreen = true;               // Privacy
        settings.DefaultQuality = QualityPreset.Speed;    // Appearance
        settings.AudioVolume = 35;                        // Audio
        settings.StartHostOnLaunch = false;               // Connection
        settings.AllowFileManager = false;                // Transfer
        settings.AutoRecordSessions = true;               // Recording
        settings.PrintOnArrival = true;                   // Printing
        settings.WakeBeforeConnecting = true;             // Wake-on-LAN
        settings.DarkTheme = true;                        // Appearance (theme)

        // Each setter saves at once, so Load sees them with no separate save step.
        var saved = AgentSettings.Load();
        Assert.False(saved.MinimiseToTray);
        Assert.Equal("Test desk", saved.DisplayName);
        Assert.Equal(InteractiveAccess.AlwaysReject, saved.InteractiveAccess);
        Assert.True(saved.PrivacyBlankScreen);
        Assert.Equal(QualityPreset.Speed, saved.DefaultQuality);
        Assert.Equal(35, saved.AudioVolume);
        Assert.False(saved.StartHostOnLaunch);
        Assert.False(saved.AllowFileManager);
        Assert.True(saved.AutoRecordSessions);
        Assert.True(saved.PrintOnArrival);
        Assert.True(saved.WakeBeforeConnecting);
        Assert.True(saved.DarkTheme);
        await StopAsync(window, shell);

        // A new start reads them back into the page.
        var reloaded = new SettingsViewModel(new ShellViewModel());
        Assert.Equal("Test desk", reloaded.DisplayName);
        Assert.True(reloaded.InteractiveAlwaysReject);
        Assert.Equal(QualityPreset.Speed, reloaded.DefaultQuality);
        Assert.True(reloaded.WakeBeforeConnecting);
    }

    [AvaloniaFact]
    public async Task ADuplicateLaunchHandsItsLinkToTheRunningInstance()
    {
        await using var scope = await AppScope.StartAsync();
        // This process holds the instance, so the Main call below acts as a second launch.
        using var running = SingleInstance.Acquire();
        Assert.True(running.IsFirst);
        var received = new TaskCompletionSource<string>();
        running.MessageReceived += message => received.TrySetResult(message);
        // Listening begins before the duplicate launch, so its message is not lost.
        running.Listen();

        // The link need not be the first argument.
        EvnoNo.App.Program.Main(["--no-such-flag", "evnono://connect/123456789?password=s3cret"]);
        // Launch is static; it is cleared so later tests see no pending link.
        typeof(EvnoNo.App.Program).GetProperty(nameof(EvnoNo.App.Program.Launch))!.SetValue(null, null);

        // Fails after 10 s if the running instance never hears from the duplicate.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(ProtocolHandler.TryParse(message, out var request));
        Assert.Equal(new ProtocolRequest("123456789", "s3cret"), request);
    }
}
