using System.Net;
using System.Net.Sockets;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Transport;
using EvnoNo.Agent.Tunnels;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;
using EvnoNo.Tests.Desktop;
using Xunit;

namespace EvnoNo.Tests.Sessions;

/// <summary>
/// Remote sessions between two agents brokered by the stand-in server, the host on the tests'
/// Xvfb display. In the desktop collection: $DISPLAY and XDG_DATA_HOME are the whole process's.
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class RemoteSessionTests(DesktopDisplay display)
{
    private readonly CancellationToken _cancel = TestContext.Current.CancellationToken;

    private static void Direct(AgentSettings settings) => settings.AllowDirectConnections = true;

    [Fact(Timeout = 30_000)]
    public async Task ADirectSessionShowsTheHostsScreenAndDrivesItsPointer()
    {
        await using var agents = await TwoAgents.StartAsync(Direct, Direct);
        display.X.FillRectangle(0, 0, 320, 240, 0x0000FF);
        var progress = new List<string>();

        await using var session = await agents.Viewer.ConnectToAsync(
            agents.Host.NumericId, null, new Progress<ConnectProgress>(p => { lock (progress) progress.Add(p.Message); }), _cancel);
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.FrameArrived += () => frame.TrySetResult();
        var run = session.RunAsync(_cancel);

        Assert.Equal(TransportMode.Direct, session.Statistics.Transport);
        Assert.Equal("host", session.Ready!.HostName);
        await frame.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        Assert.Equal((320, 240), (session.Decoder.Width, session.Decoder.Height));
        session.SendInput(InputEvent.Move(0.5f, 0.5f));
        await TwoAgents.UntilAsync(() => display.X.QueryPointer() is { X: 160, Y: 120 }, "the pointer");
        await TwoAgents.UntilAsync(() => progress.Count >= 4, "the progress lines");
        Assert.StartsWith("Connected directly to ", progress[2]);

        await session.EndAsync();
        await run;
    }

    [Fact(Timeout = 30_000)]
    public async Task AWrongPasswordIsAskedForAgain()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Host.SessionPasswordHash = PasswordHasher.Hash("right one");
        var asked = new List<PasswordRequest>();
        agents.Viewer.PasswordPrompt = (request, _) =>
        {
            asked.Add(request);
            return Task.FromResult<string?>(request.Retry ? "right one" : "wrong one");
        };

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);

        Assert.Equal([false, true], asked.Select(r => r.Retry));
        Assert.Equal(("host", agents.Host.NumericId), (asked[1].MachineName, asked[1].Target));
        await TwoAgents.UntilAsync(() => agents.Host.ActiveHostSessions.Count == 1, "the host's session");
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task AWrongPasswordWithNobodyToAskIsRefused()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Host.SessionPasswordHash = PasswordHasher.Hash("right one");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => agents.Viewer.ConnectToAsync(agents.Host.NumericId, "wrong one", null, _cancel));
        Assert.Equal("The password was not accepted.", refused.Message);
    }

    [Fact(Timeout = 30_000)]
    public async Task ThePermanentPasswordLetsTheViewerInUnattendedWithItsPermissions()
    {
        await using var agents = await TwoAgents.StartAsync(host: settings =>
        {
            settings.UnattendedAccessEnabled = true;
            settings.UnattendedPasswordHash = PasswordHasher.Hash("permanent");
            settings.UnattendedPermissions = new SessionPermissions { ControlInput = false, AllowTcpTunnels = true };
        });
        agents.Consent = _ => throw new InvalidOperationException("Nobody should be asked.");

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, "permanent", null, _cancel);

        Assert.False(session.Permissions.ControlInput);
        Assert.True(session.Permissions.AllowTcpTunnels);
        Assert.Null(session.PasswordUsed);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task TheConsentPromptSeesTheViewerAndWhatItTicksIsCappedByTheSettings()
    {
        await using var agents = await TwoAgents.StartAsync(host: settings => settings.AllowTcpTunnels = false);
        IncomingConnection? shown = null;
        agents.Consent = connection =>
        {
            shown = connection;
            return connection.Permissions with { TransferFiles = false, AllowPowerActions = true, AllowTcpTunnels = true };
        };

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);

        Assert.Equal(("viewer", agents.Viewer.Fingerprint), (shown!.ViewerName, shown.Fingerprint));
        Assert.False(shown.Permissions.AllowTcpTunnels);
        Assert.False(session.Permissions.TransferFiles);
        Assert.True(session.Permissions.AllowPowerActions);
        Assert.False(session.Permissions.AllowTcpTunnels);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task ConsentRefusedTurnsTheViewerAway()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Consent = _ => null;

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel));
        Assert.Equal("The person at the remote machine declined.", refused.Message);
        Assert.Empty(agents.Host.ActiveHostSessions);
    }

    [Fact(Timeout = 30_000)]
    public async Task EachInteractiveAccessModeAsksAllowsOrRejects()
    {
        await using var agents = await TwoAgents.StartAsync();
        var asked = 0;
        agents.Consent = connection => { asked++; return connection.Permissions; };
        var visible = false;
        agents.Host.IsWindowVisible = () => visible;

        async Task<string?> TryAsync(InteractiveAccess mode)
        {
            agents.Host.Settings.InteractiveAccess = mode;
            try
            {
                await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
                await session.EndAsync();
                return null;
            }
            catch (InvalidOperationException refused)
            {
                return refused.Message;
            }
        }

        Assert.Null(await TryAsync(InteractiveAccess.AlwaysAllow));
        Assert.Equal(0, asked);
        Assert.Equal("This machine does not accept connection requests.", await TryAsync(InteractiveAccess.AlwaysReject));
        Assert.Equal("This machine does not accept connection requests.", await TryAsync(InteractiveAccess.OnlyWhenVisible));
        visible = true;
        Assert.Null(await TryAsync(InteractiveAccess.OnlyWhenVisible));
        Assert.Null(await TryAsync(InteractiveAccess.Ask));
        Assert.Equal(2, asked);
    }

    [Fact(Timeout = 30_000)]
    public async Task ChatGoesBothWaysAndTheHostHearsWhyTheSessionEnded()
    {
        await using var agents = await TwoAgents.StartAsync();
        var started = new TaskCompletionSource<HostSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var heard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        agents.Host.HostSessionStarted += session =>
        {
            session.ChatReceived += message => heard.TrySetResult(message.Text);
            started.TrySetResult(session);
        };
        agents.Host.HostSessionEnded += (_, reason) => ended.TrySetResult(reason);

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        var answer = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.ChatReceived += message => answer.TrySetResult(message);
        var run = session.RunAsync(_cancel);
        var host = await started.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);

        await session.SendChatAsync("viewer", "hello", _cancel);
        Assert.Equal("hello", await heard.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel));
        await host.SendChatAsync("hi back");
        var reply = await answer.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        Assert.Equal(("host", "hi back"), (reply.Sender, reply.Text));

        await session.EndAsync("Done for today.");
        Assert.Equal("Done for today.", await ended.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel));
        await run;
    }

    [Fact(Timeout = 30_000)]
    public async Task TheHostEndingTheSessionTellsTheViewer()
    {
        await using var agents = await TwoAgents.StartAsync();
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        var ended = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Ended += reason => ended.TrySetResult(reason);
        _ = session.RunAsync(_cancel);
        await TwoAgents.UntilAsync(() => agents.Host.ActiveHostSessions.Count == 1, "the host's session");

        await agents.Host.ActiveHostSessions.Single().EndAsync("Ended at the host.");

        Assert.Equal("Ended at the host.", await ended.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel));
        Assert.Equal(SessionEndKind.PeerHungUp, session.EndKind);
    }

    [Fact(Timeout = 30_000)]
    public async Task ATunnelThroughTheSessionIsNoticedOnTheHost()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Consent = connection => connection.Permissions with { AllowTcpTunnels = true };
        var noticed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        agents.Host.TunnelOpened += target => noticed.TrySetResult(target);
        using var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        var targetPort = ((IPEndPoint)target.LocalEndpoint).Port;

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        _ = session.RunAsync(_cancel);
        var localPort = FreePort();
        Assert.Null(session.Tunnels!.Open(new TunnelDefinition(localPort, "127.0.0.1", targetPort)));
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort, _cancel);
        await client.GetStream().WriteAsync("x"u8.ToArray(), _cancel);

        Assert.Equal($"127.0.0.1:{targetPort}", await noticed.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel));
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task ATunnelOnAPortInUseIsRefusedWithThePort()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Consent = connection => connection.Permissions with { AllowTcpTunnels = true };
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;

        Assert.Equal($"Port {port} is in use on this machine.", session.Tunnels!.Open(new TunnelDefinition(port, "127.0.0.1", 22)));
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task SwitchingSidesHasTheHostConnectBackToTheViewer()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Viewer.ConsentPrompt = (connection, _) => Task.FromResult<SessionPermissions?>(connection.Permissions);
        var asked = new TaskCompletionSource<(string Id, string Name)>(TaskCreationOptions.RunContinuationsAsynchronously);
        agents.Host.SwitchSidesRequested += (id, name) => asked.TrySetResult((id, name));

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        _ = session.RunAsync(_cancel);
        await session.SendSwitchSidesAsync(agents.Viewer.NumericId, "viewer", _cancel);
        var (id, name) = await asked.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        Assert.Equal((agents.Viewer.NumericId, "viewer"), (id, name));

        await using var back = await agents.Host.ConnectToAsync(id, null, null, _cancel);
        Assert.Equal("viewer", back.Ready!.HostName);
        await back.EndAsync();
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
