using EvnoNo.Agent.Capture;
using EvnoNo.Agent.Encoding;
using EvnoNo.Agent.Session;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class RecordingTests
{
    /// <summary>Two key frames of a flat grey picture, as a viewer receives them.</summary>
    private static (byte[] First, byte[] Second) EncodeTwice(int width, int height)
    {
        var pixels = new byte[width * height * 4];
        // Every byte is 180, the fourth byte of each pixel included.
        Array.Fill(pixels, (byte)180);
        var frame = new CapturedFrame { Pixels = pixels, Width = width, Height = height, Stride = width * 4, TimestampUnixMs = 0, HasContent = true };
        using var encoder = new FrameEncoder { Settings = new EncoderSettings() };
        var first = encoder.Encode(frame, 0, privacyMode: false).ToArray();
        // An unchanged frame would otherwise encode to nothing, so the second one is forced to be
        // a key frame.
        encoder.RequestKeyFrame();
        return (first, encoder.Encode(frame, 0, privacyMode: false).ToArray());
    }

    [Fact(Timeout = 30_000)]
    public async Task ARecordedSessionIsListedAndPlaysBackToTheEnd()
    {
        var directory = Directory.CreateTempSubdirectory("evnono-recordings-");
        try
        {
            const int width = 64, height = 48;
            var (first, second) = EncodeTwice(width, height);
            var recorder = SessionRecorder.Start(new RecordingInfo
            {
                SessionId = "s1", RemoteName = "PC/1", RemotePlatform = "linux", StartedAt = DateTimeOffset.UtcNow,
                Width = width, Height = height,
            }, directory.FullName);
            await recorder.WriteAsync(first, TestContext.Current.CancellationToken);
            // Puts time between the frames, so the recording has a duration above zero.
            await Task.Delay(50, TestContext.Current.CancellationToken);
            await recorder.WriteAsync(second, TestContext.Current.CancellationToken);
            // Disposed before listing, so the file is complete when it is read.
            await recorder.DisposeAsync();

            // A file that is not a recording is left out of the list.
            await File.WriteAllTextAsync(Path.Combine(directory.FullName, "other.sdrec"), "not a recording", TestContext.Current.CancellationToken);
            var info = Assert.Single(SessionRecorder.List(directory.FullName));
            // A name containing a slash comes back unchanged.
            Assert.Equal("PC/1", info.RemoteName);
            Assert.True(info.Duration > TimeSpan.Zero);

            await using var player = SessionPlayer.Open(info.FilePath!);
            Assert.NotNull(player);
            var shown = 0;
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            player.FrameShown += () => shown++;
            player.Finished += () => finished.TrySetResult();
            await player.PlayAsync(TestContext.Current.CancellationToken);

            await finished.Task;
            // Read after Finished, once both frames have been shown.
            Assert.Equal(2, shown);
            // The player's decoder takes its size from the recorded frames.
            Assert.Equal((width, height), (player.Decoder.Width, player.Decoder.Height));
            Assert.False(player.IsPlaying);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
