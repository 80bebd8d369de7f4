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
        var asked = new TaskCompletionSource<ConsentPromptViewModel>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Shell.ConsentPromptRequested += prompt => asked.TrySetResult(prompt);
        await using var viewer = await AppHarness.StartAsync(server, "viewer");

        var home = viewer.Shell.Home;
        home.TargetId = host.Shell.NumericId;
        var connecting = home.ConnectToTypedCommand.ExecuteAsync(null);
        var prompt = await asked.Task.WaitAsync(TimeSpan.FromSeconds(20), TestContext.Current.CancellationToken);
        home.CancelConnectCommand.Execute(null);
        await connecting;

        Assert.Null(home.Error);
        Assert.Equal(string.Empty, home.ProgressMessage);
        Assert.False(home.IsConnecting);
        prompt.DeclineCommand.Execute(null);
    }
}
