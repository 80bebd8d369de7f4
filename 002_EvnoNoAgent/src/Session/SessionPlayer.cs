using System.Buffers.Binary;
using System.IO.Compression;
using EvnoNo.Agent.Encoding;

namespace EvnoNo.Agent.Session;

/// <summary>
/// Opens a <c>.sdrec</c> recording produced by <see cref="SessionRecorder"/> for playback through a
/// <see cref="FrameDecoder"/>.
/// </summary>
public sealed class SessionPlayer : IAsyncDisposable
{
    /// <summary>
    /// Must equal SessionRecorder.FileMagic.
    /// </summary>
    private const uint FileMagic = 0x5344_5245;

    private readonly FileStream _file;
    private readonly GZipStream _decompressed;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Starts completed so DisposeAsync can await it even if playback never ran.
    /// </summary>
    private Task _run = Task.CompletedTask;
    /// <summary>Cancels the playback running now; Stop uses it so that a stopped player can play again.</summary>
    private CancellationTokenSource? _playing;
    /// <summary>A record read but not yet shown, kept across a pause.</summary>
    private (TimeSpan At, byte[] Packet)? _next;
    private const int MaxPacketLength = 64 * 1024 * 1024;

    private SessionPlayer(FileStream file, GZipStream decompressed, RecordingInfo info)
    {
        _file = file;
        _decompressed = decompressed;
        Info = info;
    }

    /// <summary>The recording's header.</summary>
    public RecordingInfo Info { get; }

    /// <summary>The decoder frames are applied to.</summary>
    public FrameDecoder Decoder { get; } = new();

    /// <summary>Playback speed multiplier; <c>1</c> is real time.</summary>
    public double Speed { get; set; } = 1.0;

    /// <summary>The position last shown.</summary>
    public TimeSpan Position { get; private set; }

    /// <summary>Whether playback is running right now.</summary>
    public bool IsPlaying { get; private set; }

    /// <summary>Raised each time a frame has been applied.</summary>
    public event Action? FrameShown;

    /// <summary>Raised when the recording ends on its own.</summary>
    public event Action? Finished;

    /// <summary>Opens a recording produced by <see cref="SessionRecorder"/>.</summary>
    /// <returns><c>null</c> if the file is not a recording or the header is unreadable.</returns>
    public static SessionPlayer? Open(string path)
    {
        var info = SessionRecorder.ReadInfo(path);
        if (info is null)
            return null;

        // FileShare.Delete lets the recording be deleted while it is open here.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 128 * 1024, useAsync: true);
        Span<byte> prefix = stackalloc byte[10];
        file.ReadExactly(prefix);
        // Bytes 6 to 9 of the prefix hold the header length written by SessionRecorder.Start.
        var headerLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(prefix[6..]);
        // The header was already parsed by ReadInfo; here it is skipped to reach the gzip data.
        file.Seek(headerLength, SeekOrigin.Current);
        GZipStream decompressed = new(file, CompressionMode.Decompress);
        return new SessionPlayer(file, decompressed, info);
    }

    /// <summary>Starts or resumes playback from <see cref="Position"/>; completes when it stops or the recording ends.</summary>
    public Task PlayAsync(CancellationToken cancellationToken)
    {
        if (IsPlaying)
            return _run;

        var playing = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        _playing = playing;
        IsPlaying = true;
        return _run = Task.Run(() => RunAsync(playing), CancellationToken.None);
    }

    private async Task RunAsync(CancellationTokenSource playing)
    {
        var token = playing.Token;
        var header = new byte[8];
        var ended = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (_next is null)
                {
                    // Records are [u32 ms since start][u32 length][packet], as SessionRecorder writes them.
                    if (await _decompressed.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, token).ConfigureAwait(false) < header.Length)
                    {
                        ended = true;
                        break;
                    }

                    var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                    // Nothing the recorder writes comes near this; more is a damaged file.
                    if (length > MaxPacketLength)
                    {
                        ended = true;
                        break;
                    }

                    var packet = new byte[length];
                    await _decompressed.ReadExactlyAsync(packet, token).ConfigureAwait(false);
                    _next = (TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(header)), packet);
                }

                // Waits out the gap since the frame shown last, at the speed set now, so a change of
                // speed applies from the next frame.
                var (at, next) = _next.Value;
                var speed = Speed > 0 ? Speed : 1.0;
                var wait = (at - Position) / speed;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, token).ConfigureAwait(false);

                _next = null;
                Position = at;
                Decoder.Decode(next);
                FrameShown?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
            // Paused or disposed; the frame waiting in _next is shown first on resume.
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            // A truncated recording ends where its data does.
            ended = true;
        }
        finally
        {
            IsPlaying = false;
            Interlocked.CompareExchange(ref _playing, null, playing);
            playing.Dispose();
        }

        if (ended)
            Finished?.Invoke();
    }

    /// <summary>Stops a running playback.</summary>
    public void Stop() => _playing?.Cancel();

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        // Waits at most 3 seconds for playback to stop, then goes on disposing.
        try { await _run.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
        catch (TimeoutException) { }

        Decoder.Dispose();
        // The gzip stream does not leave the file open, so disposing the file afterwards is a
        // second dispose.
        await _decompressed.DisposeAsync().ConfigureAwait(false);
        await _file.DisposeAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
