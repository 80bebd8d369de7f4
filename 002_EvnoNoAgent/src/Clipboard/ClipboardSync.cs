using EvnoNo.Protocol;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Clipboard;

/// <summary>
/// Keeps the clipboards of both ends of a session in step over <see cref="ChannelId.Clipboard"/>:
/// text copied on one side is put on the other, and copied files, when allowed, travel through the
/// file channel and are put on the other side's clipboard once they have arrived.
/// </summary>
public sealed class ClipboardSync : IAsyncDisposable
{
    /// <summary>How often the local clipboard is looked at; there is no portable change notice.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly FrameChannel _channel;
    private readonly IClipboardAccess _access;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Lock _gate = new();
    private Task? _watch;
    /// <summary>What the clipboard last held, either seen here or put there from the other side.</summary>
    private string? _lastText;
    private string _lastFiles = string.Empty;
    /// <summary>Files offered to the other side and not yet asked for.</summary>
    private IReadOnlyList<string>? _offered;
    /// <summary>Where files the other side offered are put; only their arrival there is believed.</summary>
    private string? _incoming;

    public ClipboardSync(FrameChannel channel, IClipboardAccess access)
    {
        _channel = channel;
        _access = access;
    }

    /// <summary>Whether anything is exchanged at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether copied files are exchanged as well as text.</summary>
    public bool FilesEnabled { get; set; }

    /// <summary>Sends one local file to a path on the other side (local, remote, token).</summary>
    public Func<string, string, CancellationToken, Task>? SendFile { get; set; }

    /// <summary>Text copied on the other side, after it has been put on this clipboard.</summary>
    public event Action<string>? Received;

    /// <summary>Files copied on the other side, after they arrived here and were put on this clipboard.</summary>
    public event Action<IReadOnlyList<string>>? FilesReceived;

    public void Start()
    {
        // What is on the clipboard already stays here; only what is copied from now on is shared.
        _lastText = Quietly(_access.GetText);
        _lastFiles = string.Join('\n', Quietly(_access.GetFiles) ?? []);
        _watch = WatchAsync(_lifetime.Token);
    }

    /// <summary>Sends text to the other side's clipboard.</summary>
    public ValueTask PublishAsync(string text, CancellationToken cancellationToken)
    {
        if (!Enabled)
        {
            return ValueTask.CompletedTask;
        }

        using (_gate.EnterScope()) _lastText = text;
        return SendAsync(new ClipboardText { Text = text }, cancellationToken);
    }

    /// <summary>Applies one message from the other side. Bad or unknown messages are ignored.</summary>
    public void HandleFrame(ReadOnlySpan<byte> payload)
    {
        ClipboardMessage? message;
        try
        {
            message = EvnoNoJson.Deserialize<ClipboardMessage>(payload);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException)
        {
            return;
        }

        if (!Enabled)
        {
            return;
        }

        switch (message)
        {
            case ClipboardText text:
                using (_gate.EnterScope()) _lastText = text.Text;
                if (Quietly(() => _access.SetText(text.Text)))
                {
                    Received?.Invoke(text.Text);
                }
                break;

            case ClipboardFileList list when FilesEnabled && list.Files.Length > 0:
                // Each offer gets a folder of its own, so files of two copies never mix.
                var directory = Path.Combine(Path.GetTempPath(), "EvnoNo", "clipboard", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                _incoming = directory;
                _ = SendQuietlyAsync(new ClipboardFilesAccept { Directory = directory });
                break;

            case ClipboardFilesAccept accept when FilesEnabled && _offered is { } offered:
                _offered = null;
                _ = SendFilesAsync(offered, accept.Directory, _lifetime.Token);
                break;

            case ClipboardFilesReady ready when FilesEnabled && _incoming is { } folder:
                var paths = ready.Paths.Where(path => File.Exists(path)
                    && Path.GetFullPath(path).StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal)).ToArray();
                if (paths.Length == 0)
                {
                    break;
                }

                using (_gate.EnterScope()) _lastFiles = string.Join('\n', paths);
                if (Quietly(() => _access.SetFiles(paths)))
                {
                    FilesReceived?.Invoke(paths);
                }
                break;
        }
    }

    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!Enabled)
                {
                    continue;
                }

                var text = Quietly(_access.GetText);
                bool textChanged;
                using (_gate.EnterScope())
                {
                    textChanged = text is not null && text != _lastText;
                    if (textChanged) _lastText = text;
                }

                if (textChanged)
                {
                    await SendAsync(new ClipboardText { Text = text! }, cancellationToken).ConfigureAwait(false);
                }

                if (!FilesEnabled || SendFile is null)
                {
                    continue;
                }

                var files = Quietly(_access.GetFiles);
                var key = string.Join('\n', files ?? []);
                bool filesChanged;
                using (_gate.EnterScope())
                {
                    filesChanged = files is { Count: > 0 } && key != _lastFiles;
                    if (filesChanged) _lastFiles = key;
                }

                if (filesChanged)
                {
                    // Only the list goes now; the files follow when the other side asks for them.
                    _offered = files;
                    await SendAsync(new ClipboardFileList { Files = [.. files!.Select(Describe).OfType<FileEntry>()] }, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        {
            // The session is over; nothing is left to keep in step.
        }
    }

    private async Task SendFilesAsync(IReadOnlyList<string> files, string directory, CancellationToken cancellationToken)
    {
        if (SendFile is not { } send)
        {
            return;
        }

        // The folder is on the other machine, so it is joined with that machine's separator.
        var separator = directory.Contains('\\') && !directory.Contains('/') ? '\\' : '/';
        var sent = new List<string>();
        try
        {
            foreach (var file in files.Where(File.Exists))
            {
                var remote = directory.TrimEnd('/', '\\') + separator + Path.GetFileName(file);
                await send(file, remote, cancellationToken).ConfigureAwait(false);
                sent.Add(remote);
            }

            await SendAsync(new ClipboardFilesReady { Paths = [.. sent] }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The copy failed part way; the other side keeps what it had on its clipboard.
        }
    }

    private static FileEntry? Describe(string path)
    {
        var info = new FileInfo(path);
        return info.Exists
            ? new FileEntry
            {
                Name = info.Name,
                FullPath = info.FullName,
                Kind = FileEntryKind.File,
                Size = info.Length,
                ModifiedUnixMs = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
            }
            : null;
    }

    private ValueTask SendAsync(ClipboardMessage message, CancellationToken cancellationToken)
        => _channel.SendAsync(ChannelId.Clipboard, EvnoNoJson.SerializeToUtf8(message), cancellationToken: cancellationToken);

    private async Task SendQuietlyAsync(ClipboardMessage message)
    {
        try
        {
            await SendAsync(message, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
        {
        }
    }

    /// <summary>A clipboard another program holds, or a helper tool that failed, is not a session error.</summary>
    private static T? Quietly<T>(Func<T?> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException
                                              or System.ComponentModel.Win32Exception)
        {
            return default;
        }
    }

    private static bool Quietly(Action write)
    {
        try
        {
            write();
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException
                                              or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        if (_watch is not null)
        {
            await _watch.ConfigureAwait(false);
        }

        _access.Dispose();
        _lifetime.Dispose();
    }
}
