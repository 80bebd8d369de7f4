using Avalonia.Threading;
using EvnoNo.Agent.Client;
using EvnoNo.App.ViewModels;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>
/// A data folder of its own (XDG_DATA_HOME) whose settings point at a stand-in server started for
/// the test, on loopback, with direct connections and LAN discovery off.
/// </summary>
internal sealed class AppScope : IAsyncDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    private AppScope(RunningServer server, string root)
    {
        Server = server;
        Root = root;
    }

    public RunningServer Server { get; }
    public string Root { get; }

    public static async Task<AppScope> StartAsync()
    {
        var root = Directory.CreateTempSubdirectory("evnono-app-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        var server = await RunningServer.StartAsync();
        new AgentSettings
        {
            ServerUrl = server.Url,
            AllowDirectConnections = false,
            LanDiscoveryEnabled = false,
            CheckForUpdates = false,
        }.Save();
        return new AppScope(server, root);
    }

    /// <summary>Lets the UI thread run until the condition holds (at most 20 s).</summary>
    public static async Task WaitForAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    public static async Task OnlineAsync(ShellViewModel shell) => await WaitForAsync(() => shell.IsOnline && shell.IsAnonymous);

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
