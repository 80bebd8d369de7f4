using System.Buffers.Binary;
using System.IO.Compression;
using EvnoNo.Protocol;

namespace EvnoNo.Agent.Session;

/// <summary>
/// Writes received video packets as a <c>.sdrec</c> session recording: a magic, version and
/// length-prefixed padded JSON header, then gzip-compressed
/// <c>[u32 millisecondsSinceStart][u32 packetLength][packet]</c> records.
/// </summary>
public sealed partial class SessionRecorder : IAsyncDisposable
{
    private const uint FileMagic = 0x5344_5245;
    private const ushort FileVersion = 1;
    /// <summary>
    /// 4096 bytes, so a JSON header of up to 4096 bytes can be rewritten in place once duration and
    /// size are known.
    /// </summary>
    private const int HeaderSpace = 4096;         // padded so the header can be rewritten once duration/size are known

    private readonly FileStream _file;
    private readonly GZipStream _compressed;
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// One buffer shared by every write, so WriteAsync calls must not overlap.
    /// </summary>
    private readonly byte[] _packetHeader = new byte[8];
    private long _packets;
    private bool _disposed;

    private SessionRecorder(FileStream file, GZipStream compressed, RecordingInfo info)
    {
        _file = file;
        _compressed = compressed;
        Info = info;
    }

    /// <summary>Identity of the recording; <see cref="RecordingInfo.FilePath"/> is filled in at start, duration and size on dispose.</summary>
    public RecordingInfo Info { get; }

    /// <summary>Video packets written so far.</summary>
    public long PacketCount => _packets;

    /// <summary>Length of the recording so far.</summary>
    public TimeSpan Elapsed => DateTimeOffset.UtcNow - _startedAt;

    /// <summary>The per-user recordings directory.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "EvnoNo");

    /// <summary>Creates the recording file and writes its header; video starts to be accepted immediately.</summary>
    public static SessionRecorder Start(RecordingInfo info, string? directory = null)
    {
        var dir = directory ?? DefaultDirectory;
        Directory.CreateDirectory(dir);

        // Characters not allowed in file names become underscores, e.g. "PC/1" gives "PC_1".
        var safe = string.Join('_', info.RemoteName.Split(Path.GetInvalidFileNameChars()));
        // Two recordings of the same remote name started in the same second get the same path, and
        // FileMode.Create overwrites the first.
        var fileName = $"{info.StartedAt:yyyy-MM-dd_HH-mm-ss}_{safe}.sdrec";
        var path = Path.Combine(dir, fileName);

        var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 128 * 1024, useAsync: true);
        var header = PaddedHeader(info);
        Span<byte> prefix = stackalloc byte[10];
        BinaryPrimitives.WriteUInt32LittleEndian(prefix, FileMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(prefix[4..], FileVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix[6..], (uint)header.Length);
        file.Write(prefix);
        file.Write(header);
        // The prefix and header reach the file before any compressed bytes follow them.
        file.Flush();

        info.FilePath = path;
        // leaveOpen keeps the file usable after the gzip stream is disposed, because DisposeAsync
        // still seeks back into it.
        return new SessionRecorder(file, new GZipStream(file, CompressionLevel.Fastest, leaveOpen: true), info);
    }

    /// <summary>Appends one received video packet, stamped with the time since recording started.</summary>
    public async ValueTask WriteAsync(ReadOnlyMemory<byte> videoPacket, CancellationToken cancellationToken = default)
    {
        // Empty packets are dropped, and so is anything written after dispose.
        if (_disposed || videoPacket.IsEmpty)
            return;

        // Clamped rather than wrapped: stamps stop growing after uint.MaxValue ms, about 49.7
        // days.
        var millis = (uint)Math.Min(Elapsed.TotalMilliseconds, uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(_packetHeader, millis);
        BinaryPrimitives.WriteUInt32LittleEndian(_packetHeader.AsSpan(4), (uint)videoPacket.Length);

        await _compressed.WriteAsync(_packetHeader, cancellationToken).ConfigureAwait(false);
        await _compressed.WriteAsync(videoPacket, cancellationToken).ConfigureAwait(false);
        _packets++;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        // Set before the first await so a second dispose returns at once.
        _disposed = true;

        await _compressed.FlushAsync().ConfigureAwait(false);
        // Disposing writes the gzip trailer, so the length read below is the final file size.
        await _compressed.DisposeAsync().ConfigureAwait(false);

        Info.Duration = Elapsed;
        Info.SizeBytes = _file.Length;
        var header = PaddedHeader(Info);            // now with duration and size, same padded length
        // A header that came out a different size would overwrite compressed data, so the original
        // header is then kept.
        if (header.Length == HeaderSpace)
        {
            _file.Seek(10, SeekOrigin.Begin);       // just past the 4-byte magic + 2-byte version + 4-byte length
            await _file.WriteAsync(header).ConfigureAwait(false);
            await _file.FlushAsync().ConfigureAwait(false);
        }
        await _file.DisposeAsync().ConfigureAwait(false);
    }

    private static byte[] PaddedHeader(RecordingInfo info)
    {
        // FilePath is a local concern, not part of the recording itself.
        var json = EvnoNoJson.SerializeToUtf8(info with { FilePath = null });
        // A header of HeaderSpace bytes or more is stored unpadded, and DisposeAsync then never
        // rewrites it.
        if (json.Length >= HeaderSpace)
            return json;
        var padded = new byte[HeaderSpace];
        json.CopyTo(padded, 0);
        // Spaces are JSON whitespace, so the padded block still parses as the same JSON.
        padded.AsSpan(json.Length).Fill((byte)' ');
        return padded;
    }

    // ---- Recordings list ------------------------------------------------------------------------

    /// <summary>Every recording on disk, newest first, with its header info.</summary>
    public static IReadOnlyList<RecordingInfo> List(string? directory = null)
    {
        var dir = directory ?? DefaultDirectory;
        if (!Directory.Exists(dir))
            return Array.Empty<RecordingInfo>();

        // Files whose header cannot be read are left out rather than failing the whole list.
        return Directory.EnumerateFiles(dir, "*.sdrec")
            .Select(ReadInfo)
            .OfType<RecordingInfo>()
            .OrderByDescending(r => r.StartedAt)
            .ToArray();
    }
}
