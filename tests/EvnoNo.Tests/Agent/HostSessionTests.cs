using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class HostSessionTests
{
    private static readonly string PasswordHash = PasswordHasher.Hash("correct horse");

    private static AgentSettings Settings() => new() { DisplayName = "Host PC" };

    private static SessionPermissions? GrantOnPassword(HostSession.ViewerProof proof) =>
        proof == HostSession.ViewerProof.SessionPassword ? new SessionPermissions() : null;

    [Fact(Timeout = 30_000)]
    public async Task ViewerWithTheSessionPasswordGetsInAndBothEndsSeeTheSession()
    {
        var token = TestContext.Current.CancellationToken;
        await using var pair = await SessionPair.OpenAsync(Settings(), PasswordHash, "correct horse", GrantOnPassword, token);

        Assert.Null(pair.Failure);
        Assert.Equal("Host PC", pair.Viewer.Ready!.HostName);
        Assert.Equal(HostSession.DescribePlatform(), pair.Viewer.Ready.Platform);
        Assert.True(pair.Viewer.Permissions.ControlInput);

        // The agent announces the session after accepting it; whoever listens then still learns
        // what the viewer may do, and gets its chat.
        SessionPermissions? announced = null;
        pair.Host.PermissionsChanged += permissions => announced = permissions;
        var received = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        pair.Host.ChatReceived += message => received.TrySetResult(message);
        pair.Run(token);
        Assert.True(announced?.ControlInput);
        await pair.Viewer.SendChatAsync("Viewer", "hello", token);
        Assert.Equal("hello", (await received.Task.WaitAsync(TimeSpan.FromSeconds(10), token)).Text);

        await pair.Viewer.EndAsync("Done.");
        Assert.Equal("Done.", await pair.HostRun!.WaitAsync(TimeSpan.FromSeconds(10), token));
        Assert.Equal(SessionEndKind.PeerHungUp, pair.Host.EndKind);
    }

    [Fact(Timeout = 30_000)]
    public async Task TheUnattendedPasswordIsProvenAgainstItsOwnSalt()
    {
        var token = TestContext.Current.CancellationToken;
        var settings = Settings();
        settings.UnattendedAccessEnabled = true;
        settings.UnattendedPasswordHash = PasswordHasher.Hash("unattended");
        var proven = HostSession.ViewerProof.None;
        await using var pair = await SessionPair.OpenAsync(settings, PasswordHash, "unattended", proof =>
        {
            proven = proof;
            return new SessionPermissions();
        }, token);

        Assert.Null(pair.Failure);
        Assert.Equal(HostSession.ViewerProof.UnattendedPassword, proven);
    }
}
