using System.Buffers.Binary;
using EvnoNo.Agent.Audio;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Clipboard;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;
using EvnoNo.Tests.Agent;
using Xunit;

namespace EvnoNo.Tests.Desktop;

/// <summary>
/// $DISPLAY and the other variables these tests set are the whole process's, so the desktop tests
/// run by themselves, one after another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DesktopCollection : ICollectionFixture<DesktopDisplay>
{
    public const string Name = "X display";
}

/// <summary>An Xvfb that $DISPLAY points at while the desktop tests run.</summary>
public sealed class DesktopDisplay : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("DISPLAY");

    public DesktopDisplay() => Environment.SetEnvironmentVariable("DISPLAY", X.Display);

    public Xvfb X { get; } = Xvfb.Start();

    public void Dispose()
    {
        // Put DISPLAY back before the server goes away.
        Environment.SetEnvironmentVariable("DISPLAY", _previous);
        X.Dispose();
    }
}

[Collection(DesktopCollection.Name)]
public sealed class X11DesktopTests(DesktopDisplay display)
{
    private static readonly string PasswordHash = PasswordHasher.Hash("correct horse");

    private static Task<SessionPair> OpenAsync(SessionPermissions permissions, CancellationToken token) =>
        SessionPair.OpenAsync(new AgentSettings { DisplayName = "Host PC" }, PasswordHash, "correct horse", _ => permissions, token);

    private static async Task UntilAsync(Func<bool> condition, CancellationToken token)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "Timed out waiting.");
            await Task.Delay(20, token);
        }
    }

    [Fact(Timeout = 30_000)]
    public async Task TheViewerSeesARectangleDrawnOnTheHostsDisplay()
    {
        var token = TestContext.Current.CancellationToken;
        // Black out the whole 320x240 root first, so only the rectangle is red. The rectangle
        // covers x 40..99 and y 30..69.
        display.X.FillRectangle(0, 0, 320, 240, 0x000000);
        display.X.FillRectangle(40, 30, 60, 40, 0xFF0000);
        await using var pair = await OpenAsync(new SessionPermissions(), token);
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // FrameUpdated.
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribe before Run so the first frame cannot be missed.
        pair.Viewer.Decoder.FrameUpdated += () => frame.TrySetResult();
        pair.Run(token);
        await frame.Task.WaitAsync(TimeSpan.FromSeconds(10), token);

        Assert.Equal((320, 240), (pair.Viewer.Decoder.Width, pair.Viewer.Decoder.Height));
        var pixels = new byte[320 * 240 * 4];
        Assert.True(pair.Viewer.Decoder.CopyTo(pixels));
        // BGRA, near rather than exact after JPEG: red inside, black on every side of it.
        (int X, int Y, bool Red)[] probes = [(70, 50, true), (42, 32, true), (97, 67, true), (30, 50, false), (110, 50, false), (70, 20, false), (70, 80, false)];
        foreach (var (x, y, red) in probes)
        {
            // Row-major, 4 bytes a pixel. For example (70,50) starts at (50*320+70)*4 = 64,280.
            var at = (y * 320 + x) * 4;
            // Byte order is B, G, R. Blue and green stay low everywhere, and red is high exactly
            // where the probe is inside.
            Assert.True(pixels[at] < 60 && pixels[at + 1] < 60 && (pixels[at + 2] > 200) == red, $"pixel {x},{y}");
        }
    }

    [Fact(Timeout = 30_000)]
    public async Task TheViewersPointerAndKeysActOnTheHostsDisplay()
    {
        var token = TestContext.Current.CancellationToken;
        await using var pair = await OpenAsync(new SessionPermissions(), token);
        pair.Run(token);

        pair.Viewer.SendInput(InputEvent.Move(0.25f, 0.5f));
        // Positions are fractions of the screen: 0.25*320 = 80 and 0.5*240 = 120.
        await UntilAsync(() => display.X.QueryPointer() is { X: 80, Y: 120 }, token);
        pair.Viewer.SendInput(InputEvent.MouseDown(MouseButton.Left, 0.5f, 0.25f));
        // 0.5*320 = 160 and 0.25*240 = 60. Button1Mask (0x100) must be set while the button is
        // held.
        await UntilAsync(() => display.X.QueryPointer() is { X: 160, Y: 60, Buttons: var buttons } && (buttons & 0x100) != 0, token);
        pair.Viewer.SendInput(InputEvent.MouseUp(MouseButton.Left, 0.5f, 0.25f));
        await UntilAsync(() => (display.X.QueryPointer().Buttons & 0x100) == 0, token);

        // Virtual-key 0x41 is the A key.
        pair.Viewer.SendInput(InputEvent.Key(0x41, true, KeyModifiers.None));
        await UntilAsync(() => display.X.IsKeyDown('a'), token);
        pair.Viewer.SendInput(InputEvent.Key(0x41, false, KeyModifiers.None));
        await UntilAsync(() => !display.X.IsKeyDown('a'), token);
    }

    [Fact(Timeout = 30_000)]
    public async Task TheMonitorTheViewerPicksIsTheOneShownAndControlled()
    {
        var token = TestContext.Current.CancellationToken;
        // Two screens of different sizes, so it shows which one is captured and driven. DISPLAY is
        // switched before OpenAsync so the host opens this server.
        using var twoScreens = Xvfb.Start("320x240", "200x100");
        Environment.SetEnvironmentVariable("DISPLAY", twoScreens.Display);
        try
        {
            await using var pair = await OpenAsync(new SessionPermissions(), token);
            // Monitors are reported in X screen order.
            Assert.Equal([(320, 240), (200, 100)], pair.Viewer.Ready!.Monitors.Select(monitor => (monitor.Width, monitor.Height)));
            var layout = new TaskCompletionSource<MonitorLayout>(TaskCreationOptions.RunContinuationsAsynchronously);
            pair.Viewer.MonitorsChanged += changed => layout.TrySetResult(changed);
            pair.Run(token);

            await pair.Viewer.SelectMonitorAsync(1, token);
            Assert.Equal(1, (await layout.Task.WaitAsync(TimeSpan.FromSeconds(10), token)).ActiveMonitor);
            // The decoder's size changing to 200x100 shows frames now come from screen 1.
            await UntilAsync(() => pair.Viewer.Decoder.Width == 200 && pair.Viewer.Decoder.Height == 100, token);
            pair.Viewer.SendInput(InputEvent.Move(0.5f, 0.5f));
            // Fractions apply to the selected monitor: 0.5 of 200x100 is 100,50 on screen 1.
            await UntilAsync(() => twoScreens.QueryPointer() is { X: 100, Y: 50, Screen: 1 }, token);

            // And back: the pointer follows to the first screen.
            await pair.Viewer.SelectMonitorAsync(0, token);
            await UntilAsync(() => pair.Viewer.Decoder.Width == 320, token);
            pair.Viewer.SendInput(InputEvent.Move(0.5f, 0.5f));
            await UntilAsync(() => twoScreens.QueryPointer() is { X: 160, Y: 120, Screen: 0 }, token);
        }
        finally
        {
            // Restore the fixture's display, not the value from before the fixture, because the
            // remaining tests expect it.
            Environment.SetEnvironmentVariable("DISPLAY", display.X.Display);
        }
    }

    [Fact(Timeout = 30_000)]
    public async Task TextCopiedOnOneMachineReachesTheOthersClipboard()
    {
        var token = TestContext.Current.CancellationToken;
        using var other = Xvfb.Start();
        // Bare channels with no session. Only clipboard traffic is exercised here.
        var (viewerChannel, hostChannel) = await SessionPair.ConnectAsync();
        // await using disposes in reverse order, so both ClipboardSyncs are disposed before their
        // channels.
        await using var hostEnd = hostChannel;
        await using var viewerEnd = viewerChannel;
        // The text is written on the fixture's display and is expected to reach the viewer from
        // here, so this host clipboard must be on the current $DISPLAY.
        await using var host = new ClipboardSync(hostChannel, ClipboardFactory.TryCreate()!);
        await using var viewer = new ClipboardSync(viewerChannel, new X11Clipboard(other.Display));
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.Received += text => received.TrySetResult(text);
        host.Start();
        viewer.Start();
        // Only the viewer end's incoming frames are pumped. Anything that is not a clipboard frame
        // is dropped.
        _ = Task.Run(async () =>
        {
            // ReceiveAsync returns null when the stream ends, which ends the pump.
            while (await viewerChannel.ReceiveAsync(token) is { } frame)
            {
                using (frame)
                {
                    if (frame.Channel == ChannelId.Clipboard) viewer.HandleFrame(frame.Payload);
                }
            }
        }, token);

        // The non-ASCII mark checks that text survives the round trip beyond plain ASCII.
        new X11Clipboard(display.X.Display).SetText("copied on the host ✓");

        Assert.Equal("copied on the host ✓", await received.Task.WaitAsync(TimeSpan.FromSeconds(10), token));
        // xclip takes the selection from the background a moment after it returns.
        await UntilAsync(() => new X11Clipboard(other.Display).GetText() == "copied on the host ✓", token);
    }

    [Fact(Timeout = 30_000)]
    public async Task AToneFromTheHostsSoundSourcePlaysAtTheSamePitchOnTheViewer()
    {
        var token = TestContext.Current.CancellationToken;
        // A private XDG_DATA_HOME keeps playback.wav out of the real data folder and lets the test
        // find it.
        var data = Directory.CreateTempSubdirectory("evnono-desktop-");
        var tone = Path.Combine(data.FullName, "tone.wav");
        WriteTone(tone, 440);
        var previousData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data.FullName);
        // Points the host's audio capture at the tone file.
        Environment.SetEnvironmentVariable(WavFileAudioCapture.SourceVariable, tone);
        try
        {
            // Read after XDG_DATA_HOME is set, because the test expects the data folder to follow
            // it.
            var played = Path.Combine(AgentSettings.DataDirectory, "playback.wav");
            // The pair is disposed before the file is read, so the file is read only after the
            // session has ended.
            await using (var pair = await OpenAsync(new SessionPermissions { CaptureAudio = true }, token))
            {
                pair.Run(token);
                // A second of 48 kHz stereo 16-bit sound after the header.
                await UntilAsync(() => File.Exists(played) && new FileInfo(played).Length > 44 + 48_000 * 4, token);
            }

            var bytes = await File.ReadAllBytesAsync(played, token);
            // Zero crossings of the left channel, past the first 100 ms.
            int crossings = 0, frames = (bytes.Length - 44) / 4;
            // Frame 4,800 is 100 ms at 48 kHz. Starting at 4,801 keeps i-1 at or past that point,
            // skipping the start-up.
            for (int i = 4_801; i < frames; i++)
            {
                if ((Left(bytes, i - 1) < 0) != (Left(bytes, i) < 0)) crossings++;
            }
            // A sine crosses zero twice per cycle. About 1.9 s of 440 Hz gives roughly 1,672
            // crossings, and 1,672/2/1.9 ≈ 440.
            var pitch = crossings / 2.0 / ((frames - 4_801) / 48_000.0);
            // Allows 10 Hz either side of 440.
            Assert.InRange(pitch, 430, 450);
        }
        finally
        {
            // Cleared so later tests do not capture the tone.
            Environment.SetEnvironmentVariable(WavFileAudioCapture.SourceVariable, null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousData);
            data.Delete(recursive: true);
        }

        // The left sample comes first in each 4-byte frame after the 44-byte header.
        static short Left(byte[] wav, int frame) => BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + frame * 4));
    }

    [Fact(Timeout = 30_000)]
    public async Task WithoutADisplayTheViewerIsToldTheScreenCannotBeShown()
    {
        var token = TestContext.Current.CancellationToken;
        // With DISPLAY unset, the host has no screen to open.
        Environment.SetEnvironmentVariable("DISPLAY", null);
        try
        {
            await using var pair = await OpenAsync(new SessionPermissions(), token);
            var notice = new TaskCompletionSource<HostNotice>(TaskCreationOptions.RunContinuationsAsynchronously);
            pair.Viewer.NoticeReceived += received =>
            {
                // Notices on other topics are ignored.
                if (received.Topic == "blocked") notice.TrySetResult(received);
            };
            pair.Run(token);

            var blocked = await notice.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
            Assert.True(blocked.Active);
            Assert.Contains("DISPLAY", blocked.Message);
            Assert.Empty(pair.Viewer.Ready!.Monitors);
        }
        finally
        {
            // Restore the fixture's display for the remaining tests.
            Environment.SetEnvironmentVariable("DISPLAY", display.X.Display);
        }
    }

    /// <summary>Two seconds of a sine tone, 16-bit mono at 48 kHz.</summary>
    private static void WriteTone(string path, double frequency)
    {
        // count is 96,000 samples, two seconds, which makes a 192,044-byte file.
        const int rate = 48_000, count = rate * 2;
        var wav = new byte[44 + count * 2];
        "RIFF"u8.CopyTo(wav);
        // RIFF size excludes its own 8-byte ID and size field.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), wav.Length - 8);
        "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
        // A 16-byte fmt chunk, PCM format 1, one channel.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), rate);
        // Byte rate is rate * 2 bytes per mono 16-bit sample = 96,000; block align is 2.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
        "data"u8.CopyTo(wav.AsSpan(36));
        // Data size counts only the samples: 96,000 * 2 = 192,000.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), count * 2);
        for (int i = 0; i < count; i++)
        {
            // Amplitude 8000 of 32,767 leaves headroom, and the sign still flips cleanly for
            // zero-crossing counting.
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + i * 2), (short)(8000 * Math.Sin(2 * Math.PI * frequency * i / rate)));
        }
        File.WriteAllBytes(path, wav);
    }
}
