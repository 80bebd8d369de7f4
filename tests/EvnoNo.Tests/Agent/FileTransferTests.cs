using System.Collections;
using System.Reflection;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.FileSystem;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class FileTransferTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evnono-files-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact(Timeout = 30_000)]
    public async Task AFileGoesUpToTheHostAndComesBackDown()
    {
        var token = TestContext.Current.CancellationToken;
        // The viewer signs in with "pw" against the host's hash, and the default permissions allow
        // file transfers.
        await using var pair = await SessionPair.OpenAsync(
            new AgentSettings(), PasswordHasher.Hash("pw"), "pw", _ => new SessionPermissions(), token);
        pair.Run(token);

        var original = Path.Combine(_root, "original.bin");
        // Large enough for more than one chunk: the cut below needs a chunk still to go.
        var content = new byte[600_000];
        // A fixed seed gives the same content on every run.
        new Random(7).NextBytes(content);
        await File.WriteAllBytesAsync(original, content, token);

        // The test never creates the host folder, yet the listing below finds the upload there.
        var onHost = Path.Combine(_root, "host", "uploaded.bin");
        // A first try given up after its first chunk leaves a partial file that the next try resumes.
        using var cut = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancels from inside the progress event, as soon as the first chunk has gone.
        pair.Viewer.Files.TransferChanged += status => { if (status.BytesTransferred > 0) cut.Cancel(); };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pair.Viewer.Files.UploadAsync(original, onHost, cut.Token));
        await pair.Viewer.Files.UploadAsync(original, onHost, token);
        // The upload is committed on the host once its last chunk and completion have arrived.
        while (!File.Exists(onHost)) await Task.Delay(20, token);

        var back = Path.Combine(_root, "viewer", "downloaded.bin");
        TransferStatus? last = null;
        // The cut handler stays subscribed; cancelling a source that is already cancelled does
        // nothing.
        pair.Viewer.Files.TransferChanged += status => last = status;
        await pair.Viewer.Files.DownloadAsync(onHost, back, token);

        Assert.Equal(content, await File.ReadAllBytesAsync(back, token));
        // The last status reports the finished download at the full size.
        Assert.True(last is { IsComplete: true, TotalBytes: 600_000 });
        var listing = await pair.Viewer.Files.ListDirectoryAsync(Path.Combine(_root, "host"), cancellationToken: token);
        // A single entry means the resumed upload left no partial file beside it.
        Assert.Equal("uploaded.bin", Assert.Single(listing.Entries).Name);
    }

    [Fact(Timeout = 30_000)]
    public async Task AListingThatFailsIsAnsweredWithTheError()
    {
        var token = TestContext.Current.CancellationToken;
        await using var pair = await SessionPair.OpenAsync(
            new AgentSettings(), PasswordHasher.Hash("pw"), "pw", _ => new SessionPermissions(), token);
        pair.Run(token);

        // A folder that does not exist gives an error and an empty list, not an exception.
        var listing = await pair.Viewer.Files.ListDirectoryAsync(Path.Combine(_root, "missing"), cancellationToken: token);

        Assert.NotNull(listing.Error);
        Assert.Empty(listing.Entries);
    }

    [Fact(Timeout = 30_000)]
    public async Task WithFileTransfersOffTheHostChangesNoFiles()
    {
        var token = TestContext.Current.CancellationToken;
        await using var pair = await SessionPair.OpenAsync(
            new AgentSettings(), PasswordHasher.Hash("pw"), "pw", _ => new SessionPermissions { TransferFiles = false }, token);
        pair.Run(token);

        var kept = Path.Combine(_root, "kept.txt");
        await File.WriteAllTextAsync(kept, "kept", token);

        // Each refused operation comes back with Success false rather than throwing.
        Assert.False((await pair.Viewer.Files.DeleteAsync(kept, recursive: false, token)).Success);
        Assert.False((await pair.Viewer.Files.RenameAsync(kept, kept + ".moved", token)).Success);
        Assert.False((await pair.Viewer.Files.CreateDirectoryAsync(Path.Combine(_root, "made"), token)).Success);
        // The file system is checked as well, not only the replies.
        Assert.True(File.Exists(kept));
        Assert.False(Directory.Exists(Path.Combine(_root, "made")));
    }

    [Fact(Timeout = 30_000)]
    public async Task RequestsFromBothEndsAtOnceGetTheirOwnReplies()
    {
        var token = TestContext.Current.CancellationToken;
        var (viewerChannel, hostChannel) = await SessionPair.ConnectAsync();
        await using var viewer = new FileTransferService(viewerChannel);
        await using var host = new FileTransferService(hostChannel, isHost: true);
        // The pumps run before any request, so every reply can arrive.
        var pumps = new[] { Pump(viewerChannel, viewer, token), Pump(hostChannel, host, token) };

        Directory.CreateDirectory(Path.Combine(_root, "a"));
        Directory.CreateDirectory(Path.Combine(_root, "b"));
        // Both requests are in flight at once; each end must match the reply to its own request.
        var fromViewer = viewer.ListDirectoryAsync(Path.Combine(_root, "a"), cancellationToken: token);
        var fromHost = host.ListDirectoryAsync(Path.Combine(_root, "b"), cancellationToken: token);

        Assert.EndsWith("a", (await fromViewer).Path);
        Assert.EndsWith("b", (await fromHost).Path);

        // A download one way and an upload the other way at once keep their chunks apart.
        var content = new byte[600_000];
        new Random(7).NextBytes(content);
        var down = Path.Combine(_root, "a", "down.bin");
        var up = Path.Combine(_root, "b", "up.bin");
        await File.WriteAllBytesAsync(down, content, token);
        // The reversed content differs from the download, so chunks that crossed over would show.
        await File.WriteAllBytesAsync(up, [.. content.Reverse()], token);
        await Task.WhenAll(viewer.DownloadAsync(down, down + ".copy", token), host.UploadAsync(up, up + ".copy", token));
        while (!File.Exists(up + ".copy")) await Task.Delay(20, token);
        Assert.Equal(content, await File.ReadAllBytesAsync(down + ".copy", token));
        Assert.Equal(content.Reverse(), await File.ReadAllBytesAsync(up + ".copy", token));

        // Answered requests are not kept waiting for another reply.
        var pending = typeof(FileTransferService).GetField("_pending", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.Empty((IEnumerable)pending.GetValue(viewer)!);
        Assert.Empty((IEnumerable)pending.GetValue(host)!);

        // Closing both channels ends the pumps, which are then awaited.
        await viewerChannel.DisposeAsync();
        await hostChannel.DisposeAsync();
        await Task.WhenAll(pumps);
    }

    private static async Task Pump(FrameChannel channel, FileTransferService files, CancellationToken token)
    {
        try
        {
            while (await channel.ReceiveAsync(token) is { } frame)
            {
                using (frame) await files.HandleFrameAsync(frame.ToArray(), token);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }
}
