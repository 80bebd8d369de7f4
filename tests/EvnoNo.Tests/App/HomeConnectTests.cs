using Avalonia.Headless.XUnit;
using EvnoNo.App.ViewModels;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>Home's connect, cancelled while the person at the host has not answered yet.</summary>
[Collection(nameof(AppCollection))]
public sealed class HomeConnectTests
{
    [AvaloniaFact(Timeout = 60_000)]
    public async Task CancellingAConnectClearsItsProgressWithoutAnError()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", settings => settings.SessionPasswordEnabled = false);
        await host.Shell.ToggleHostingAsync();
        var prompts = new System.Collections.Concurrent.ConcurrentQueue<ConsentPromptViewModel>();
        host.Shell.ConsentPromptRequested += prompts.Enqueue;
        await using var viewer = await AppHarness.StartAsync(server, "viewer");

        var home = viewer.Shell.Home;
        home.TargetId = host.Shell.NumericId;
        var first = home.ConnectToTypedCommand.ExecuteAsync(null);
        await AppScope.WaitForAsync(() => prompts.Count == 1);
        // A second connect (a machine's row, a reconnect) replaces the first, which unwinds
        // without touching the second's busy state or its cancel.
        var connecting = home.ReconnectAsync(home.TargetId);
        await first;
        Assert.True(home.IsConnecting);
        Assert.Null(home.Error);
        await AppScope.WaitForAsync(() => prompts.Count == 2);
        home.CancelConnectCommand.Execute(null);
        await connecting.WaitAsync(TimeSpan.FromSeconds(20), TestContext.Current.CancellationToken);

        Assert.Null(home.Error);
        Assert.Equal(string.Empty, home.ProgressMessage);
        Assert.False(home.IsConnecting);
        foreach (var prompt in prompts) prompt.DeclineCommand.Execute(null);
    }
}
