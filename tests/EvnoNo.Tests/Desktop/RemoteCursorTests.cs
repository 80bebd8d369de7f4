using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;
using EvnoNo.Tests.Agent;
using Xunit;

namespace EvnoNo.Tests.Desktop;

/// <summary>
/// Runs in the desktop collection, so it shares the fixture's Xvfb and never overlaps the other
/// desktop tests.
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class RemoteCursorTests
{
    [Fact(Timeout = 30_000)]
    public async Task TheViewerGetsTheHostsPointerWithItsShape()
    {
        var token = TestContext.Current.CancellationToken;
        await using var pair = await SessionPair.OpenAsync(new AgentSettings { DisplayName = "Host PC" },
            PasswordHasher.Hash("correct horse"), "correct horse", _ => new SessionPermissions(), token);
        pair.Run(token);
        pair.Viewer.SendInput(InputEvent.Move(0.25f, 0.5f));

        // The move gives the host a pointer to report. This polls every 20 ms and fails after 10 s
        // if no cursor with pixels has arrived.
        for (var waited = 0; pair.Viewer.Cursor is not { Bgra.Length: > 0 }; waited += 20)
        {
            Assert.True(waited < 10_000, "No pointer shape arrived.");
            await Task.Delay(20, token);
        }
        var cursor = pair.Viewer.Cursor!;
        // Four bytes per pixel (BGRA), so a 32x32 shape carries 4,096 bytes.
        Assert.Equal(cursor.Width * cursor.Height * 4, cursor.Bgra!.Length);
    }
}
