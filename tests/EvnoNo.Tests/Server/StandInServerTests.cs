using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Transport;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;
using Xunit;

namespace EvnoNo.Tests.Server;

/// <summary>
/// The agent's own clients against the stand-in server. Not run beside other tests: an agent's
/// identity and settings live under XDG_DATA_HOME, which each test points at a folder of its own.
/// </summary>
[CollectionDefinition(DisableParallelization = true)]
public sealed class StandInServerCollection;

[Collection(nameof(StandInServerCollection))]
public sealed class StandInServerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("evnono-server-tests-").FullName;
    /// <summary>
    /// The earlier value is kept so Dispose can put it back. If it was null, restoring it unsets
    /// the variable.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly CancellationToken _cancel = TestContext.Current.CancellationToken;

    /// <summary>An agent with a data folder (and so an identity) of its own, relayed sessions only.</summary>
    private EvnoNoAgent NewAgent(RunningServer server, string name)
    {
        // The variable is process-wide. Agents made with the same name share a folder and so an
        // identity, as the anonymous registration test relies on.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, name));
        // Direct connections are off, so brokered sessions go through the server's relay, as the
        // connect test asserts.
        return new EvnoNoAgent(new AgentSettings
        {
            ServerUrl = server.Url,
            DisplayName = name,
            AllowDirectConnections = false,
            LanDiscoveryEnabled = false,
            CheckForUpdates = false,
        });
    }

    [Fact]
    public async Task SignInEnrolsAndTheSavedSessionIsRestoredWithARotatedRefreshToken()
    {
        // Accounts are seeded through command-line configuration. Each test seeds its own.
        await using var server = await RunningServer.StartAsync(
            "--Accounts:0:Email=ada@example.test", "--Accounts:0:Password=correct-horse-1");

        await using var first = NewAgent(server, "ada-pc");
        // A null result means sign-in succeeded. A string is the error shown to the user.
        Assert.Null(await first.SignInAsync("ada@example.test", "correct-horse-1", null, _cancel));
        Assert.True(first.IsOnline);
        Assert.Matches("^[0-9]{9}$", first.Device!.NumericId);
        var saved = first.Settings.RefreshToken!;

        // The next launch resumes from the saved token, which the server replaces.
        await using var next = new EvnoNoAgent(new AgentSettings { ServerUrl = server.Url, RefreshToken = saved, AllowDirectConnections = false });
        Assert.Null(await next.StartAsync(_cancel));
        Assert.Equal(first.Device.NumericId, next.Device!.NumericId);
        Assert.NotEqual(saved, next.Settings.RefreshToken);

        // A used refresh token is dead: refused, not "unreachable".
        using var stale = new EvnoNoApiClient(server.Url);
        Assert.False(await stale.RestoreSessionAsync(saved, _cancel));
        // A refused token must not be mistaken for a network failure, which would keep the saved
        // session for a retry.
        Assert.False(stale.LastRefreshWasUnreachable);
    }

    [Fact]
    public async Task SigningOutClosesTheAccountsHubConnectionWhenTheMachineGoesOnAnonymously()
    {
        await using var server = await RunningServer.StartAsync(
            "--Accounts:0:Email=bo@example.test", "--Accounts:0:Password=correct-horse-6");
        await using var agent = NewAgent(server, "bo-pc");
        Assert.Null(await agent.SignInAsync("bo@example.test", "correct-horse-6", null, _cancel));
        await agent.Api.SignOutAsync(_cancel);
        Assert.Null(await agent.StartAnonymousAsync(_cancel));

        var device = server.Store.Devices[agent.Device!.Id];
        // Waits up to 50 polls of 100 ms, 5 s in all. The old account connection may close only
        // after StartAnonymousAsync has returned.
        for (var wait = 0; wait < 50 && device.Connections.Count != 1; wait++)
        {
            await Task.Delay(100, _cancel);
        }
        // Exactly one connection is left, the anonymous one. Two would mean the signed-out
        // connection stayed open.
        Assert.Single(device.Connections);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndTheCallRetried()
    {
        // A one-second access token lifetime. The wait below of 1.5 s outlives it.
        await using var server = await RunningServer.StartAsync("--AccessTokenLifetime=00:00:01");
        using var api = new EvnoNoApiClient(server.Url);
        Assert.True((await api.RegisterAsync("bo@example.test", "correct-horse-2", "Bo", null!, _cancel)).Success);
        var issued = api.RefreshToken;

        await Task.Delay(1500, _cancel);
        // This call meets an expired access token and must refresh it and retry, not fail.
        var workspaces = await api.GetWorkspacesAsync(_cancel);

        // Registering also creates a workspace named after the display name.
        Assert.Equal("Bo's workspace", Assert.Single(workspaces).Name);
        // The refresh rotated the refresh token as well.
        Assert.NotEqual(issued, api.RefreshToken);
    }

    [Fact]
    public async Task ANewWorkspaceComesWithItsTokensAndTheMachineEnrolsInIt()
    {
        await using var server = await RunningServer.StartAsync(
            "--Accounts:0:Email=ed@example.test", "--Accounts:0:Password=correct-horse-5");
        await using var agent = NewAgent(server, "ed-pc");
        Assert.Null(await agent.SignInAsync("ed@example.test", "correct-horse-5", null, _cancel));
        var before = agent.Settings.RefreshToken;

        // Creating a workspace moves this machine into it and issues new tokens, so the old
        // refresh token is replaced.
        Assert.Null(await agent.CreateWorkspaceAsync("Support desk", _cancel));

        Assert.Equal("Support desk", agent.Profile!.OrganizationName);
        Assert.Equal("Support desk", agent.Device!.WorkspaceName);
        Assert.NotEqual(before, agent.Settings.RefreshToken);
        Assert.True(agent.IsOnline);
        // The new workspace's device list holds only this machine.
        Assert.Equal(agent.Device.Id, Assert.Single(await agent.Api.GetDevicesAsync(null, _cancel)).Id);
    }

    [Fact]
    public async Task AnonymousRegistrationKeepsTheNumericIdOfTheIdentity()
    {
        // No accounts are configured. Anonymous registration needs none.
        await using var server = await RunningServer.StartAsync();

        await using var agent = NewAgent(server, "kiosk");
        Assert.Null(await agent.StartAnonymousAsync(_cancel));
        Assert.True(agent.IsAnonymous);
        Assert.True(agent.IsOnline);
        Assert.Matches("^[0-9]{9}$", agent.NumericId);

        // The same identity registering again is the same machine.
        await using var again = NewAgent(server, "kiosk");
        Assert.Null(await again.StartAnonymousAsync(_cancel));
        Assert.Equal(agent.NumericId, again.NumericId);
    }

    [Fact]
    public async Task ConnectIsBrokeredToTheHostAndRefusedWhenItIsOfflineOrNotHosting()
    {
        await using var server = await RunningServer.StartAsync(
            "--Accounts:0:Email=cy@example.test", "--Accounts:0:Password=correct-horse-3");
        await using var host = NewAgent(server, "host");
        // No session password and a consent prompt that always grants, so nothing stops the
        // connect after brokering.
        host.Settings.SessionPasswordEnabled = false;
        host.ConsentPrompt = (_, _) => Task.FromResult<SessionPermissions?>(new SessionPermissions());
        Assert.Null(await host.StartAnonymousAsync(_cancel));
        await using var viewer = NewAgent(server, "viewer");
        Assert.Null(await viewer.SignInAsync("cy@example.test", "correct-horse-3", null, _cancel));

        // Typed the way people type it, with spaces; the host answers over the hub, both meet at
        // the relay, and the host proves the identity the server named.
        var typed = $"{host.NumericId[..3]} {host.NumericId[3..6]} {host.NumericId[6..]}";
        var session = await viewer.ConnectToAsync(typed, null, null, _cancel);
        Assert.Equal(TransportMode.Relay, session.Statistics.Transport);
        // The host lists the session just after sending its acceptance, so the viewer may be first.
        for (var wait = 0; wait < 100 && host.ActiveHostSessions.Count == 0; wait++)
        {
            await Task.Delay(100, _cancel);
        }
        Assert.Single(host.ActiveHostSessions);

        // Hanging up ends the host's side as well.
        await session.EndAsync();
        await session.DisposeAsync();
        // The host learns of the hang-up after EndAsync returns, so this polls again.
        for (var wait = 0; wait < 100 && host.ActiveHostSessions.Count > 0; wait++)
        {
            await Task.Delay(100, _cancel);
        }
        Assert.Empty(host.ActiveHostSessions);

        // A machine that is online but not hosting turns the offer down.
        await using var idle = NewAgent(server, "idle");
        // Online on the hub but not hosting.
        idle.Settings.StartHostOnLaunch = false;
        Assert.Null(await idle.StartAnonymousAsync(_cancel));
        var declined = await Assert.ThrowsAsync<InvalidOperationException>(
            () => viewer.ConnectToAsync(idle.NumericId, null, null, _cancel));
        // The exact server text is asserted, so rewording it breaks this test.
        Assert.Equal("This machine is not accepting connections.", declined.Message);

        // A machine registered but not on the hub is offline (asked here by the anonymous one).
        using var asleep = new AnonymousClient(server.Url, DeviceIdentity.Generate());
        var asleepId = (await asleep.RegisterAsync("asleep", "linux", _cancel))!.NumericId;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.ConnectToAsync(asleepId, null, null, _cancel));
        Assert.Equal("That device is offline.", refused.Message);
    }

    [Fact]
    public async Task ListingAMachineInTheBlockedFileBlocksItUntilItIsTakenOff()
    {
        var blockedFile = Path.Combine(_root, "blocked.txt");
        await using var server = await RunningServer.StartAsync($"--Blocked={blockedFile}");
        await using var agent = NewAgent(server, "laptop");
        Assert.Null(await agent.StartAnonymousAsync(_cancel));
        // Unbounded, so the event handler never blocks. Each change is read in the order raised.
        var changes = System.Threading.Channels.Channel.CreateUnbounded<string?>();
        agent.AccessBlocked += reason => changes.Writer.TryWrite(reason);

        // Each line is the numeric id, a space, then the reason.
        await File.WriteAllTextAsync(blockedFile, $"{agent.NumericId} Reported stolen\n", _cancel);
        // The server notices the file change on its own. The 10 s bound keeps a missed change from
        // hanging the test.
        Assert.Equal("Reported stolen", await changes.Reader.ReadAsync(_cancel).AsTask().WaitAsync(TimeSpan.FromSeconds(10), _cancel));
        Assert.Equal("Reported stolen", agent.BlockedReason);
        // While blocked it reaches no one: the server refuses before it looks for the target.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => agent.ConnectToAsync("123456789", null, null, _cancel));
        Assert.Equal("Reported stolen", refused.Message);

        // Emptying the file unblocks the machine. The event then carries null.
        await File.WriteAllTextAsync(blockedFile, "", _cancel);
        Assert.Null(await changes.Reader.ReadAsync(_cancel).AsTask().WaitAsync(TimeSpan.FromSeconds(10), _cancel));
        Assert.Null(agent.BlockedReason);
    }

    [Fact]
    public async Task SavingThePolicyFileAppliesTheNewPolicyOnTheDevicesOnline()
    {
        var policyFile = Path.Combine(_root, "policy.json");
        // The file exists with an empty policy before the server starts, so the default, which
        // allows the file manager, applies first.
        await File.WriteAllTextAsync(policyFile, "{}", _cancel);
        await using var server = await RunningServer.StartAsync($"--Policy={policyFile}");
        await using var agent = NewAgent(server, "desk");
        Assert.Null(await agent.StartAnonymousAsync(_cancel));
        Assert.True(agent.Settings.AllowFileManager);
        // Continuations run asynchronously, so the test does not resume on the thread that raised
        // PolicyChanged.
        var applied = new TaskCompletionSource<ClientPolicy>(TaskCreationOptions.RunContinuationsAsynchronously);
        agent.PolicyChanged += policy => applied.TrySetResult(policy);

        // lockedKeys names the setting by its property name, as IsLocked is asked below.
        await File.WriteAllTextAsync(policyFile, """{"allowFileManager": false, "lockedKeys": ["AllowFileManager"]}""", _cancel);
        var policy = await applied.Task.WaitAsync(TimeSpan.FromSeconds(10), _cancel);

        Assert.True(policy.IsLocked(nameof(ClientPolicy.AllowFileManager)));
        Assert.False(agent.Settings.AllowFileManager);
    }

    public void Dispose()
    {
        // Runs after each test's agents and server are disposed. Deleting the root removes every
        // agent's data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, recursive: true);
    }
}
