using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Messages;
using EvnoNo.Tests.Server;

namespace EvnoNo.Tests.Sessions;

/// <summary>
/// A host and a viewer agent, each with a data folder (XDG_DATA_HOME) and so an identity of its
/// own, as two instances of the app have, registered with a stand-in server started for the test.
/// </summary>
internal sealed class TwoAgents : IAsyncDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evnono-session-tests-").FullName;
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly List<EvnoNoAgent> _agents = [];

    private TwoAgents(RunningServer server) => Server = server;

    public RunningServer Server { get; }
    public EvnoNoAgent Host { get; private set; } = null!;
    public EvnoNoAgent Viewer { get; private set; } = null!;

    /// <summary>The permissions the host's user ticks in the consent prompt; null declines.</summary>
    public Func<IncomingConnection, SessionPermissions?> Consent { get; set; } = connection => connection.Permissions;

    /// <summary>Both agents online and anonymous; the host hosting, relay only unless set otherwise.</summary>
    public static async Task<TwoAgents> StartAsync(
        Action<AgentSettings>? host = null, Action<AgentSettings>? viewer = null, string[]? serverSettings = null)
    {
        var agents = new TwoAgents(await RunningServer.StartAsync(serverSettings ?? []));
        agents.Host = await agents.StartAgentAsync("host", host);
        agents.Host.ConsentPrompt = (connection, _) => Task.FromResult(agents.Consent(connection));
        agents.Viewer = await agents.StartAgentAsync("viewer", viewer);
        return agents;
    }

    /// <summary>Another instance, anonymous and online.</summary>
    public async Task<EvnoNoAgent> StartAgentAsync(string name, Action<AgentSettings>? configure = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, name));
        var settings = new AgentSettings
        {
            ServerUrl = Server.Url,
            DisplayName = name,
            AllowDirectConnections = false,
            DirectPort = 0,
            LanDiscoveryEnabled = false,
            CheckForUpdates = false,
            DownloadDirectory = Path.Combine(_root, name, "Downloads"),
            RecordingDirectory = Path.Combine(_root, name, "Recordings"),
        };
        configure?.Invoke(settings);
        var agent = new EvnoNoAgent(settings);
        _agents.Add(agent);
        var failure = await agent.StartAnonymousAsync(Xunit.TestContext.Current.CancellationToken);
        if (failure is not null) throw new InvalidOperationException(failure);
        return agent;
    }

    /// <summary>A folder of the test's own.</summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>Waits for a condition the other side brings about.</summary>
    public static async Task UntilAsync(Func<bool> condition, string what)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(20, Xunit.TestContext.Current.CancellationToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var agent in _agents)
        {
            await agent.DisposeAsync();
        }
        await Server.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, recursive: true);
    }
}
