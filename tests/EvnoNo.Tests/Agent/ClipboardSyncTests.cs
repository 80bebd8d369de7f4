using EvnoNo.Agent.Clipboard;
using EvnoNo.Agent.FileSystem;
using EvnoNo.Protocol.Framing;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class ClipboardSyncTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evnono-clip-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private sealed class MemoryClipboard : IClipboardAccess
    {
        /// <summary>
        /// Volatile, so a value the test writes is seen by the sync when it reads from another
        /// thread.
        /// </summary>
        public volatile string? Text;
        public volatile IReadOnlyList<string>? Files;
        /// <summary>
        /// Counts SetText calls only; the test sets Text directly, so any count here comes from the
        /// other end.
        /// </summary>
        public int Writes;

        public string? GetText() => Text;
        public void SetText(string text) { Text = text; Interlocked.Increment(ref Writes); }
        public IReadOnlyList<string>? GetFiles() => Files;
        public void SetFiles(IReadOnlyList<string> paths) => Files = paths;
        public void Dispose() { }
    }

    /// <summary>One end: its clipboard and file service on one channel, as a session joins them.</summary>
    private sealed record End(FrameChannel Channel, MemoryClipboard Clipboard, ClipboardSync Sync, FileTransferService Files, Task Pump);

    private static End Open(FrameChannel channel, bool isHost, CancellationToken token)
    {
        var clipboard = new MemoryClipboard();
        var files = new FileTransferService(channel, isHost);
        // Files copied on this end are sent through this end's file service.
        var sync = new ClipboardSync(channel, clipboard) { FilesEnabled = true, SendFile = files.UploadAsync };
        sync.Start();
        return new End(channel, clipboard, sync, files, Task.Run(async () =>
        {
            // Disposing the channel at teardown ends the pump with one of the exceptions caught
            // below; that is its normal end.
            try
            {
                // A null frame means the channel has ended.
                while (await channel.ReceiveAsync(token) is { } frame)
                {
                    // The frame is disposed after handling, so the file service gets a copy made
                    // by ToArray.
                    using (frame)
                    {
                        if (frame.Channel == ChannelId.Clipboard) sync.HandleFrame(frame.Payload);
                        else await files.HandleFrameAsync(frame.ToArray(), token);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
            }
        }, token));
    }

    [Fact(Timeout = 30_000)]
    public async Task TextAndFilesCopiedOnOneEndLandOnTheOther()
    {
        var token = TestContext.Current.CancellationToken;
        var (viewerChannel, hostChannel) = await SessionPair.ConnectAsync();
        var viewer = Open(viewerChannel, isHost: false, token);
        var host = Open(hostChannel, isHost: true, token);

        // Asynchronous continuations, so the test does not resume inline on the thread that raised
        // Received.
        var text = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Sync.Received += received => text.TrySetResult(received);
        // No event is raised here: the sync has to notice the change by itself.
        viewer.Clipboard.Text = "copied on the viewer";
        Assert.Equal("copied on the viewer", await text.Task.WaitAsync(TimeSpan.FromSeconds(10), token));
        Assert.Equal("copied on the viewer", host.Clipboard.Text);

        var report = Path.Combine(_root, "report.txt");
        await File.WriteAllTextAsync(report, "quarterly", token);
        var files = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.Sync.FilesReceived += paths => files.TrySetResult(paths);
        host.Clipboard.Files = [report];

        var arrived = Assert.Single(await files.Task.WaitAsync(TimeSpan.FromSeconds(10), token));
        Assert.Equal("quarterly", await File.ReadAllTextAsync(arrived, token));
        // The viewer's clipboard holds the local copy's path, not the host's path.
        Assert.Equal(arrived, Assert.Single(viewer.Clipboard.Files!));
        // What one end was given is not sent back to where it came from.
        await Task.Delay(1200, token);
        // Any SetText on the viewer would be the host's received text coming back.
        Assert.Equal(0, viewer.Clipboard.Writes);

        // Removes the directory the received file was put in.
        Directory.Delete(Path.GetDirectoryName(arrived)!, recursive: true);
        // The sync stops first, then closing the channel ends the pump, and the file service goes
        // last, once no frame can reach it.
        foreach (var end in new[] { viewer, host })
        {
            await end.Sync.DisposeAsync();
            await end.Channel.DisposeAsync();
            await end.Pump;
            await end.Files.DisposeAsync();
        }
    }
}
