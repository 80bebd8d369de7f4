using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Transport;
using EvnoNo.Agent.Tunnels;
using EvnoNo.Protocol.Framing;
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

    /// <summary>
    /// Passed as a settings callback to TwoAgents so that side allows direct connections.
    /// </summary>
    private static void Direct(AgentSettings settings) => settings.AllowDirectConnections = true;

    [Fact(Timeout = 30_000)]
    public async Task ADirectSessionShowsTheHostsScreenAndDrivesItsPointer()
    {
        await using var agents = await TwoAgents.StartAsync(Direct, Direct);
        display.X.FillRectangle(0, 0, 320, 240, 0x0000FF);
        var progress = new List<string>();

        await using var session = await agents.Viewer.ConnectToAsync(
            agents.Host.NumericId, null, new Progress<ConnectProgress>(p => { lock (progress) progress.Add(p.Message); }), _cancel);
        // Completes asynchronously, so raising FrameArrived never runs the rest of the test
        // inline.
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.FrameArrived += () => frame.TrySetResult();
        // Frames and input are pumped while RunAsync runs. It is awaited only after EndAsync.
        var run = session.RunAsync(_cancel);

        Assert.Equal(TransportMode.Direct, session.Statistics.Transport);
        Assert.Equal("host", session.Ready!.HostName);
        await frame.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        Assert.Equal((320, 240), (session.Decoder.Width, session.Decoder.Height));
        // Coordinates are fractions of the screen: 0.5, 0.5 on 320 by 240 is pixel 160, 120.
        session.SendInput(InputEvent.Move(0.5f, 0.5f));
        await TwoAgents.UntilAsync(() => display.X.QueryPointer() is { X: 160, Y: 120 }, "the pointer");
        // The third progress line names the direct path, so at least four lines are awaited.
        await TwoAgents.UntilAsync(() => progress.Count >= 4, "the progress lines");
        Assert.StartsWith("Connected directly to ", progress[2]);

        await session.EndAsync();
        await run;
    }

    [Fact(Timeout = 30_000)]
    public async Task WithATurnServerHandedOutTheSessionTravelsThroughIt()
    {
        using var turn = TurnServer.Start();
        // Only the host allows direct connections here, so a direct path can only come through the
        // TURN relay it leases.
        await using var agents = await TwoAgents.StartAsync(Direct, serverSettings:
            ["--Turn:0:Host=127.0.0.1", $"--Turn:0:Port={turn.Port}", "--Turn:0:Username=evnono", "--Turn:0:Password=turn-pass"]);

        // The host leases its relay address once it is hosting; until then viewers take the server's relay.
        var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        // Reconnects up to 20 times, 100 ms apart, until the host's TURN lease is in place. Each
        // earlier session is ended and disposed so none linger.
        for (var attempt = 0; session.Statistics.Transport != TransportMode.Turn && attempt < 20; attempt++)
        {
            await session.EndAsync();
            await session.DisposeAsync();
            await Task.Delay(100, _cancel);
            session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        }
        // Disposes whichever session the loop ended with.
        await using var _ = session;
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.FrameArrived += () => frame.TrySetResult();
        var run = session.RunAsync(_cancel);

        Assert.Equal(TransportMode.Turn, session.Statistics.Transport);
        await frame.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        await session.EndAsync();
        await run;
    }

    [Fact(Timeout = 30_000)]
    public async Task AWrongPasswordWithNobodyToAskIsRefused()
    {
        await using var agents = await TwoAgents.StartAsync();
        // The viewer's password does not match this hash.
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
            // These differ from the defaults, so the asserts show the unattended permissions were
            // applied.
            settings.UnattendedPermissions = new SessionPermissions { ControlInput = false, AllowTcpTunnels = true };
        });
        // Throws if asked, so reaching the session proves the permanent password skipped consent.
        agents.Consent = _ => throw new InvalidOperationException("Nobody should be asked.");

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, "permanent", null, _cancel);

        Assert.False(session.Permissions.ControlInput);
        Assert.True(session.Permissions.AllowTcpTunnels);
        Assert.Null(session.PasswordUsed);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task AnInvitedDeviceComesInUnaskedWithTheNamedPermissionsAndAnotherIsAsked()
    {
        await using var agents = await TwoAgents.StartAsync(serverSettings: ["--Accounts:0:Email=al@example.test", "--Accounts:0:Password=correct-horse-9"]);
        Assert.Null(await agents.Host.SignInAsync("al@example.test", "correct-horse-9", null, _cancel));
        // A one-time password is set. The invited viewer must still get in without being asked for
        // it.
        agents.Host.SessionPasswordHash = PasswordHasher.Hash("one-time");
        var asked = new List<string>();
        agents.Consent = connection => { asked.Add(connection.ViewerName); return connection.Permissions; };
        agents.Viewer.PasswordPrompt = (_, _) => throw new InvalidOperationException("The invited device should not be asked.");
        // A third agent with its own identity, not covered by the invitation.
        var other = await agents.StartAgentAsync("other");

        var invitation = await agents.Host.InviteAsync(new()
        {
            TargetDevice = agents.Viewer.NumericId, SourceDeviceId = agents.Host.Device!.Id,
            Permissions = new() { ControlKeyboardAndMouse = false, ShareAudio = true, RecordSession = true },
        }, _cancel);
        await using var invited = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        await using var uninvited = await other.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);

        Assert.True(invitation.Success);
        Assert.Equal((false, true, true), (invited.Permissions.ControlInput, invited.Permissions.CaptureAudio, invited.Permissions.RecordSession));
        // Only the uninvited agent reached the consent prompt.
        Assert.Equal(["other"], asked);
        // The uninvited agent gets what consent returned unchanged: control on, audio off.
        Assert.Equal((true, false), (uninvited.Permissions.ControlInput, uninvited.Permissions.CaptureAudio));
        await invited.EndAsync();
        await uninvited.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task TheConsentPromptSeesTheViewerAndWhatItTicksIsCappedByTheSettings()
    {
        await using var agents = await TwoAgents.StartAsync(host: settings => settings.AllowTcpTunnels = false);
        IncomingConnection? shown = null;
        agents.Consent = connection =>
        {
            shown = connection;
            // Ticking tunnels here does not grant them, because the host settings turn them off.
            // Power actions, which settings allow, are kept.
            return connection.Permissions with { TransferFiles = false, AllowPowerActions = true, AllowTcpTunnels = true };
        };

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);

        Assert.Equal(("viewer", agents.Viewer.Fingerprint), (shown!.ViewerName, shown.Fingerprint));
        // The prompt is already shown tunnels off, before anyone ticks anything.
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
        // Returning null declines the connection.
        agents.Consent = _ => null;

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel));
        Assert.Equal("The person at the remote machine declined.", refused.Message);
        // A declined viewer leaves no session behind on the host.
        Assert.Empty(agents.Host.ActiveHostSessions);
    }

    [Fact(Timeout = 30_000)]
    public async Task TheHostLetsInOnlyAViewerWithTheServersTicketForThatSessionAndKey()
    {
        await using var agents = await TwoAgents.StartAsync();
        await using (var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel))
        {
            Assert.Equal(TransportMode.Relay, session.Statistics.Transport);
            await session.EndAsync();
        }

        // Another device, brokered to the host by the server, on that session's relay.
        var identity = DeviceIdentity.Generate();
        using var registration = new AnonymousClient(agents.Server.Url, identity);
        var device = (await registration.RegisterAsync("other", "linux", _cancel))!;
        // Calls are authorised with the anonymous device's access token.
        using var api = new EvnoNoApiClient(agents.Server.Url) { FallbackTokenProvider = () => registration.Current?.AccessToken };
        async Task PresentAsync(DeviceIdentity presenting, string? ticket)
        {
            // Each presentation brokers a fresh session, so only the ticket and key presented
            // differ.
            var brokered = await api.ConnectAsync(agents.Host.NumericId, device.DeviceId, _cancel);
            // The relay is opened with this session's own ticket. Only the handshake gets the
            // ticket under test.
            var transport = await TransportNegotiator.ConnectAsync(brokered, brokered.SessionTicket!, false, _cancel);
            await using var channel = new FrameChannel(transport.Stream);
            // A null ticket means presenting this session's own ticket.
            await SessionHandshake.PerformAsViewerAsync(channel, presenting, "other", null, ticket ?? brokered.SessionTicket!, null, _cancel);
        }

        // A ticket the server signed for this device's session with the viewer's machine.
        var elsewhere = (await api.ConnectAsync(agents.Viewer.NumericId, device.DeviceId, _cancel)).SessionTicket;
        const string refusal = "This machine did not receive an authorisation for your connection.";
        Assert.Equal(refusal, (await Assert.ThrowsAsync<InvalidOperationException>(() => PresentAsync(identity, elsewhere))).Message);
        // This session's ticket, presented under another identity key.
        Assert.Equal(refusal, (await Assert.ThrowsAsync<InvalidOperationException>(() => PresentAsync(DeviceIdentity.Generate(), null))).Message);
        // The right identity with its own ticket gets in, so the two refusals above came from the
        // mismatches.
        await PresentAsync(identity, null);
    }

    [Fact(Timeout = 30_000)]
    public async Task EachInteractiveAccessModeAsksAllowsOrRejects()
    {
        await using var agents = await TwoAgents.StartAsync();
        var asked = 0;
        agents.Consent = connection => { asked++; return connection.Permissions; };
        var visible = false;
        // OnlyWhenVisible consults this callback.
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
        // With the window hidden, OnlyWhenVisible refuses with the same text as AlwaysReject.
        Assert.Equal("This machine does not accept connection requests.", await TryAsync(InteractiveAccess.OnlyWhenVisible));
        visible = true;
        Assert.Null(await TryAsync(InteractiveAccess.OnlyWhenVisible));
        Assert.Null(await TryAsync(InteractiveAccess.Ask));
        // Two prompts in all: OnlyWhenVisible with the window shown, then Ask. AlwaysAllow asked
        // nobody.
        Assert.Equal(2, asked);
    }

    [Fact(Timeout = 30_000)]
    public async Task ChatGoesBothWaysAndTheHostHearsWhyTheSessionEnded()
    {
        await using var agents = await TwoAgents.StartAsync();
        var started = new TaskCompletionSource<HostSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var heard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The chat handler is attached as the host session starts, before the viewer sends
        // anything.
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

        // The reason given here reaches the host through HostSessionEnded.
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
        // A hang-up from the host is reported as PeerHungUp, not ConnectionLost.
        Assert.Equal(SessionEndKind.PeerHungUp, session.EndKind);
    }

    [Fact(Timeout = 30_000)]
    public async Task SwitchingSidesHasTheHostConnectBackToTheViewer()
    {
        await using var agents = await TwoAgents.StartAsync();
        // The viewer grants the host's connect-back without a person being asked.
        agents.Viewer.ConsentPrompt = (connection, _) => Task.FromResult<SessionPermissions?>(connection.Permissions);
        var asked = new TaskCompletionSource<(string Id, string Name)>(TaskCreationOptions.RunContinuationsAsynchronously);
        agents.Host.SwitchSidesRequested += (id, name) => asked.TrySetResult((id, name));

        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        var run = session.RunAsync(_cancel);
        // The viewer sends its own id and name, which the host uses to connect back.
        await session.SendSwitchSidesAsync(agents.Viewer.NumericId, "viewer", _cancel);
        var (id, name) = await asked.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        Assert.Equal((agents.Viewer.NumericId, "viewer"), (id, name));
        // The old session is over, not dropped: nothing tries to bring it back.
        await run.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        Assert.Equal(SessionEndKind.PeerHungUp, session.EndKind);

        // The host connects back using the id it was given, with the roles reversed.
        await using var back = await agents.Host.ConnectToAsync(id, null, null, _cancel);
        Assert.Equal("viewer", back.Ready!.HostName);
        await back.EndAsync();
    }

[Fact(Timeout = 30_000)]
    public async Task TwoDevicesOfOneAccountConnectByAlias()
    {
        await using var agents = await TwoAgents.StartAsync(serverSettings: ["--Accounts:0:Email=al@example.test", "--Accounts:0:Password=correct-horse-9"]);
        Assert.Null(await agents.Host.SignInAsync("al@example.test", "correct-horse-9", null, _cancel));
        Assert.Null(await agents.Viewer.SignInAsync("al@example.test", "correct-horse-9", null, _cancel));
        await agents.Host.Api.UpdateDeviceAsync(agents.Host.Device!.Id, new() { Alias = "Front desk" }, _cancel);

        // The alias was saved as "Front desk", so the lookup ignores case.
        await using var session = await agents.Viewer.ConnectToAsync("front desk", null, null, _cancel);

        Assert.Equal("host", session.Ready!.HostName);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task CancellingWhileTheHostIsAskedStopsTheConnectAndTheHostSeesTheViewerGo()
    {
        await using var agents = await TwoAgents.StartAsync();
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var answer = new TaskCompletionSource<SessionPermissions?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var prompt = CancellationToken.None;
        agents.Host.ConsentPrompt = (_, token) =>
        {
            prompt = token;
            shown.TrySetResult();
            return answer.Task;
        };
        // Linked, so cancelling this connect leaves the test's own token untouched.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_cancel);

        var connecting = agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, cancel.Token);
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        await cancel.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connecting);
        // The host notices the viewer go while it asks, which dismisses its prompt.
        await TwoAgents.UntilAsync(() => prompt.IsCancellationRequested, "the prompt's token");
        // The person at the host accepts after the viewer gave up: its end of the relay is closed
        // and no session runs.
        answer.SetResult(new SessionPermissions());

        // Exactly one brokered session exists here. The check is whether its host-side relay
        // socket closes.
        var hostEnd = agents.Server.Store.Sessions.Values.Single().RelayHost.Task.Result.Socket;
        await TwoAgents.UntilAsync(() => hostEnd.State != WebSocketState.Open && agents.Host.ActiveHostSessions.Count == 0, "the host to see the viewer go");
    }

    [Fact(Timeout = 30_000)]
    public async Task AViewerWhoseLinkDroppedComesBackWithoutBeingAskedAgain()
    {
        await using var agents = await TwoAgents.StartAsync();
        var asked = 0;
        // Consent strips file transfer, so the reconnect's permissions show the earlier answer was
        // reused.
        agents.Consent = connection => { asked++; return connection.Permissions with { TransferFiles = false }; };
        var dropped = new TaskCompletionSource<SessionEndKind>(TaskCreationOptions.RunContinuationsAsynchronously);
        agents.Host.HostSessionEnded += (session, _) => dropped.TrySetResult(session.EndKind);

        var first = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        var run = first.RunAsync(_cancel);
        await TwoAgents.UntilAsync(() => agents.Host.ActiveHostSessions.Count == 1, "the host's session");
        // Gone without a goodbye, as when the network drops.
        await first.DisposeAsync();
        await run;
        Assert.Equal(SessionEndKind.ConnectionLost, await dropped.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel));

        await using var again = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);

        // Consent ran once for both connections.
        Assert.Equal(1, asked);
        Assert.False(again.Permissions.TransferFiles);
        await again.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task TwoViewersHaveSessionsWithTheHostAtOnce()
    {
        await using var agents = await TwoAgents.StartAsync();
        var second = await agents.StartAgentAsync("second viewer");

        // Both connects run at once against the same host.
        var sessions = await Task.WhenAll(
            agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel),
            second.ConnectToAsync(agents.Host.NumericId, null, null, _cancel));
        await TwoAgents.UntilAsync(() => agents.Host.ActiveHostSessions.Count == 2, "both host sessions");

        // Sorted, because the host lists sessions in no fixed order. "second viewer" sorts first.
        Assert.Equal(["second viewer", "viewer"], agents.Host.ActiveHostSessions.Select(s => s.ViewerName).Order());
        await sessions[0].EndAsync();
        // Ending one session leaves the other running.
        await TwoAgents.UntilAsync(() => agents.Host.ActiveHostSessions.Count == 1, "one session to end");
        Assert.Equal("second viewer", agents.Host.ActiveHostSessions.Single().ViewerName);
        foreach (var session in sessions)
        {
            await session.EndAsync();
            await session.DisposeAsync();
        }
    }

    [Fact(Timeout = 30_000)]
    public async Task TheViewerPicksTheMonitorAndQualityAndGetsAFreshPicture()
    {
        await using var agents = await TwoAgents.StartAsync();
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        var frames = 0;
        // FrameArrived fires off the test thread, so the count is updated atomically.
        session.FrameArrived += () => Interlocked.Increment(ref frames);
        var layout = new TaskCompletionSource<MonitorLayout>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.MonitorsChanged += monitors => layout.TrySetResult(monitors);
        var run = session.RunAsync(_cancel);
        await TwoAgents.UntilAsync(() => frames > 0, "the first picture");

        await session.SelectMonitorAsync(0, _cancel);
        var monitors = await layout.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        // The test display has one monitor, index 0.
        Assert.Equal((1, 0), (monitors.Monitors.Length, monitors.ActiveMonitor));
        await session.SetQualityAsync(QualityPreset.Speed, 5, _cancel);
        // The screen does not change; a refresh still brings a whole picture.
        await TwoAgents.UntilAsync(() => frames >= 2, "the new monitor's picture");
        // Snapshot first, so the key frame request has to add at least one frame.
        var before = frames;
        await session.RequestKeyFrameAsync(_cancel);
        await TwoAgents.UntilAsync(() => frames > before, "a refreshed picture");

        await session.EndAsync();
        await run;
    }

    [Fact(Timeout = 30_000)]
    public async Task PrivacyPowerCtrlAltDelAndElevationAreAnsweredAsUnsupportedOffWindows()
    {
        await using var agents = await TwoAgents.StartAsync();
        // Power actions and elevation are granted, so the refusals below come from the platform,
        // not from permissions.
        agents.Consent = connection => connection.Permissions with { AllowPowerActions = true, AllowElevation = true };
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        var notices = new List<HostNotice>();
        session.NoticeReceived += notice => { lock (notices) notices.Add(notice); };
        var elevation = new TaskCompletionSource<ElevationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.ElevationAnswered += result => elevation.TrySetResult(result);
        _ = session.RunAsync(_cancel);

        // blockInput is off, so the privacy notice names only the two options asked for.
        await session.SetPrivacyModeAsync(blankScreen: true, blockInput: false, lockOnDisconnect: true, _cancel);
        await session.SendPowerActionAsync(PowerAction.Restart, _cancel);
        await session.SendSecureAttentionAsync(_cancel);
        await session.RequestElevationAsync(null, _cancel);

        var answer = await elevation.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);
        // A host already running as root (as these tests may) has nothing to elevate.
        Assert.Equal(Environment.IsPrivilegedProcess ? (true, "This machine is already running elevated.") : (false, "Elevation is only available on Windows."),
            (answer.Success, answer.Message));
        // Three notices are expected: privacy, power and sas.
        await TwoAgents.UntilAsync(() => { lock (notices) return notices.Count >= 3; }, "the notices");
        Assert.Equal("This machine cannot blank its screen. This machine cannot lock itself when the session ends.",
            notices.Single(n => n.Topic == "privacy").Message);
        Assert.Equal("Restart is not available on this machine.", notices.Single(n => n.Topic == "power").Message);
        Assert.Equal("This machine cannot send Ctrl+Alt+Del for a remote session.", notices.Single(n => n.Topic == "sas").Message);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task PowerActionsNotGrantedAreRefused()
    {
        // Default consent does not grant power actions, unlike the test that grants them.
        await using var agents = await TwoAgents.StartAsync();
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        var notice = new TaskCompletionSource<HostNotice>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.NoticeReceived += n => { if (n.Topic == "power") notice.TrySetResult(n); };
        _ = session.RunAsync(_cancel);

        await session.SendPowerActionAsync(PowerAction.SignOut, _cancel);

        Assert.Equal("Power actions are not allowed in this session.", (await notice.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel)).Message);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task FilesNotGrantedAreRefusedBothWays()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Consent = connection => connection.Permissions with { TransferFiles = false };
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        _ = session.RunAsync(_cancel);
        var local = Path.Combine(agents.Folder("viewer-files"), "note.txt");
        await File.WriteAllTextAsync(local, "hello", _cancel);

        var up = await Assert.ThrowsAsync<IOException>(() => session.Files.UploadAsync(local, Path.Combine(agents.Folder("host-files"), "note.txt"), _cancel));
        // The download is refused before its source path is looked up, so the viewer's own path
        // serves.
        var down = await Assert.ThrowsAsync<IOException>(() => session.Files.DownloadAsync(local, local + ".copy", _cancel));
        Assert.Equal(("File browsing is turned off.", "File browsing is turned off."), (up.Message, down.Message));
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task AFolderIsNotTransferredEitherWay()
    {
        await using var agents = await TwoAgents.StartAsync();
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        _ = session.RunAsync(_cancel);
        var folder = agents.Folder("a folder");

        // A folder fails both ways: the upload with FileNotFoundException, the download with the
        // host's message as IOException.
        var up = await Assert.ThrowsAsync<FileNotFoundException>(() => session.Files.UploadAsync(folder, Path.Combine(agents.Folder("host-files"), "a folder"), _cancel));
        var down = await Assert.ThrowsAsync<IOException>(() => session.Files.DownloadAsync(folder, Path.Combine(agents.Folder("viewer-files"), "a folder"), _cancel));
        Assert.Equal("The requested file does not exist.", down.Message);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task APdfPrintedOnTheHostArrivesInTheViewersDownloadsUnlessTheHostTurnedPrintingOff()
    {
        // The host's settings are kept so printing can be turned off mid-session.
        AgentSettings host = null!;
        var downloads = string.Empty;
        await using var agents = await TwoAgents.StartAsync(settings => host = settings, settings => downloads = settings.DownloadDirectory!);
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);
        _ = session.RunAsync(_cancel);
        var pdf = Path.Combine(agents.Folder("host-files"), "report.pdf");
        var content = new byte[300_000];
        // Seeded, so the content is the same on every run.
        new Random(3).NextBytes(content);
        await File.WriteAllBytesAsync(pdf, content, _cancel);

        // With printOnArrival false, the file only lands in the viewer's download folder.
        var arrived = await session.RequestPrintAsync(pdf, printOnArrival: false, _cancel);
        Assert.Equal(Path.Combine(downloads, "report.pdf"), arrived);
        Assert.Equal(content, await File.ReadAllBytesAsync(arrived, _cancel));

        // The change applies to the next request in the same session, without reconnecting.
        host.RemotePrintingEnabled = false;
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => session.RequestPrintAsync(pdf, false, _cancel));
        Assert.Equal("Remote printing is turned off on this machine.", refused.Message);
        await session.EndAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task AClipboardNotGrantedIsNotShared()
    {
        await using var agents = await TwoAgents.StartAsync();
        agents.Consent = connection => connection.Permissions with { ShareClipboard = false };
        await using var session = await agents.Viewer.ConnectToAsync(agents.Host.NumericId, null, null, _cancel);

        Assert.False(session.Permissions.ShareClipboard);
        Assert.False(session.IsClipboardShared);
        await session.EndAsync();
    }

        private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
