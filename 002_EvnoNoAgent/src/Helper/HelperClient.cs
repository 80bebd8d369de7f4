using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Helper;

/// <summary>
/// The service's end of the pipe, holding the newest frame the helper sent and passing input on to it. Frames are read on a background task and handed
/// over under a lock.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class HelperClient : IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Lock _gate = new();
    private NamedPipeClientStream? _pipe;
    private Task? _reader;
    private byte[] _frame = [];
    private int _width, _height, _stride;
    private long _sequence, _lastRead = -1;

    public bool IsConnected => _pipe?.IsConnected ?? false;

    /// <summary>The name of the desktop the helper last said it is on.</summary>
    public string? Desktop { get; private set; }

    /// <summary>Why the last attempt to connect failed, worth a log line.</summary>
    public string? LastProblem { get; private set; }

    /// <summary>
    /// Connects to the helper for the session this process runs in, giving up after the timeout. A pipe is only trusted if it is owned by SYSTEM or by
    /// administrators, so the name cannot be taken by anyone else first.
    /// </summary>
    public bool TryConnect(int timeoutMs = 1500)
    {
        if (IsConnected)
        {
            return true;
        }
        var session = Process.GetCurrentProcess().SessionId;
        var pipe = new NamedPipeClientStream(".", HelperChannel.PipeName(session), PipeAccessRights.ReadWrite, PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous, HandleInheritability.None);
        try
        {
            pipe.Connect(timeoutMs);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            LastProblem = ex.GetType().Name + ": " + ex.Message;
            pipe.Dispose();
            return false;
        }
        if (!IsTheInstalledHelper(pipe, out var refused))
        {
            LastProblem = refused;
            pipe.Dispose();
            return false;
        }
        LastProblem = null;
        // A sequence of 0 against a last read of -1 makes the first copy after connecting count as
        // new, even when the frame it holds came from an earlier connection.
        lock (_gate)
        {
            _pipe = pipe;
            _sequence = 0;
            _lastRead = -1;
        }
        // The reader is given this pipe rather than the field, so it keeps reading the pipe it
        // started with.
        _reader = Task.Run(() => ReadAsync(pipe, _lifetime.Token));
        return true;
    }

    /// <summary>Whether the pipe is owned by the system account or by administrators.</summary>
    private static bool IsTheInstalledHelper(NamedPipeClientStream pipe, out string? refused)
    {
        try
        {
            var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner is not null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
            {
                refused = null;
                return true;
            }
            refused = $"the pipe is owned by {owner?.Value ?? "nobody"}, which is neither the system account nor administrators";
            return false;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            refused = "could not read who owns the pipe: " + ex.Message;
            return false;
        }
    }

    /// <summary>The size of the newest frame there is, if there is one.</summary>
    public (int Width, int Height, int Stride)? LastSize
    {
        get
        {
            lock (_gate)
            {
                return _frame.Length > 0 ? (_width, _height, _stride) : null;
            }
        }
    }

    /// <summary>
    /// Copies out the newest frame since the last call, if there is one, growing the caller's buffer when the frame is bigger, which a display change makes it.
    /// </summary>
    public bool TryCopyFrame(ref byte[] destination, out int width, out int height, out int stride)
    {
        lock (_gate)
        {
            // Equal numbers mean no frame has arrived since the last copy.
            if (_sequence == _lastRead || _frame.Length == 0)
            {
                width = height = stride = 0;
                return false;
            }
            _lastRead = _sequence;
            width = _width;
            height = _height;
            stride = _stride;
            // The copy includes row padding. For example, 1920 by 1080 with a stride of 7680 is
            // 8,294,400 bytes.
            var length = stride * height;
            if (destination.Length < length)
            {
                destination = new byte[length];
            }
            _frame.AsSpan(0, length).CopyTo(destination);
            return true;
        }
    }

    public void Send(in InputEvent input) => Write(HelperMessage.Input, JsonSerializer.SerializeToUtf8Bytes(input, EvnoNoJson.Options));

    /// <summary>Asks the helper, which runs as the system account, to raise Ctrl+Alt+Del; false when it cannot be asked.</summary>
    public bool SendSecureAttention() => Write(HelperMessage.SecureAttention, ReadOnlyMemory<byte>.Empty);

    private bool Write(HelperMessage kind, ReadOnlyMemory<byte> body)
    {
        // The field is read once, so a Disconnect that runs at the same moment cannot null it
        // between the check and the write.
        var pipe = _pipe;
        if (pipe is null || !pipe.IsConnected)
        {
            return false;
        }
        try
        {
            HelperChannel.WriteAsync(pipe, kind, body, _lifetime.Token).GetAwaiter().GetResult();
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Any failed write drops the connection, and a later TryConnect opens a new one.
            Disconnect(pipe);
            return false;
        }
    }

    private async Task ReadAsync(NamedPipeClientStream pipe, CancellationToken cancellationToken)
    {
        var buffer = Array.Empty<byte>();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // One buffer is reused for every message, so each body is only good until the next
                // read. StoreFrame therefore copies the pixels out before the loop goes on.
                var message = await HelperChannel.ReadAsync(pipe, length =>
                {
                    if (buffer.Length < length)
                    {
                        buffer = new byte[length];
                    }
                    return buffer;
                }, cancellationToken).ConfigureAwait(false);
                if (message is null)
                {
                    break;
                }
                switch (message.Value.Kind)
                {
                    // The first 12 bytes are width, height and stride, so a frame must be longer
                    // than that to carry any pixels.
                    case HelperMessage.Frame when message.Value.Body.Length > 12:
                        StoreFrame(message.Value.Body.Span);
                        break;
                    case HelperMessage.Hello:
                        try
                        {
                            using var document = JsonDocument.Parse(message.Value.Body);
                            // A Hello that is not valid JSON leaves Desktop as it was.
                            Desktop = document.RootElement.TryGetProperty("desktop", out var name) ? name.GetString() : null;
                        }
                        catch (JsonException)
                        {
                        }
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or InvalidDataException)
        {
        }
        finally
        {
            // However the loop ends, the pipe is dropped, so IsConnected becomes false and
            // TryConnect will make a new connection.
            Disconnect(pipe);
        }
    }

    private void StoreFrame(ReadOnlySpan<byte> body)
    {
        var width = BinaryPrimitives.ReadInt32LittleEndian(body);
        var height = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
        var stride = BinaryPrimitives.ReadInt32LittleEndian(body[8..]);
        var pixels = body[12..];
        // Each pixel takes at least 4 bytes, so a row can be no shorter than width times 4. Bytes
        // past stride times height are ignored.
        if (width <= 0 || height <= 0 || stride < width * 4 || pixels.Length < stride * height)
        {
            return;
        }
        lock (_gate)
        {
            // The buffer only grows. After the display shrinks, the bytes past the new frame stay
            // in place, and every reader uses stride times height, not the buffer's length.
            if (_frame.Length < stride * height)
            {
                _frame = new byte[stride * height];
            }
            pixels[..(stride * height)].CopyTo(_frame);
            _width = width;
            _height = height;
            _stride = stride;
            _sequence++;
        }
    }

    private void Disconnect(NamedPipeClientStream? only = null)
    {
        lock (_gate)
        {
            // Given a pipe, only that one is dropped: a newer pipe TryConnect opened meanwhile stays.
            if (only is not null && only != _pipe)
            {
                only.Dispose();
                return;
            }
            _pipe?.Dispose();
            _pipe = null;
            Desktop = null;
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the reader and any write in progress before the pipe is disposed.
        _lifetime.Cancel();
        Disconnect();
        _lifetime.Dispose();
    }
}
