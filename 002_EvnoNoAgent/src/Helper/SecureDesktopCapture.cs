using System.Runtime.Versioning;
using EvnoNo.Agent.Capture;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Helper;

/// <summary>
/// Keeps the session picture coming while the system desk is showing, by taking it from a
/// process that can still see it.
/// </summary>
/// <remarks>
/// Wins straight away when there is no system desk: the backends above are cheaper and have no
/// other process to depend on, so the helper is only ever the fallback. That also means nothing
/// here costs anything on a session nobody has ever asked for.
///
/// The helper being absent is expected and is not an error. Until it is there, this is exactly
/// the backend underneath, and the blank frames it produced are the correct description of what
/// it can see.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class SecureDesktopCapture : IScreenCapture
{
    private readonly IScreenCapture _local;
    private readonly HelperClient _helper = new();
    private long _nextAttempt;
    private bool _usingHelper;

    // The helper's frames are copied into a buffer of our own, so that `Pixels` can be handed
    // back as a span and the last frame repeated later.
    private byte[] _frame = Array.Empty<byte>();

    public SecureDesktopCapture(IScreenCapture local)
    {
        _local = local;
    }

    /// <summary>Whether the frame most recently returned came from the helper rather than here.</summary>
    public bool IsUsingHelper => _usingHelper;

    public IReadOnlyList<MonitorDescriptor> Monitors => _local.Monitors;

    public int ActiveMonitor
    {
        get => _local.ActiveMonitor;
        set => _local.ActiveMonitor = value;
    }

    public string BackendName => _usingHelper ? _local.BackendName + " + EvnoNo helper" : _local.BackendName;

    /// <summary>
    /// Blocked only when the helper is not there either, since that is the state that has
    /// actually stopped being able to show anything.
    /// </summary>
    public bool IsBlocked => _local.IsBlocked && !_usingHelper;

    public string? BlockedReason => IsBlocked ? _local.BlockedReason : null;

    public bool TryCapture(out CapturedFrame frame)
    {
        // While the local backend can see the desk the helper is not used at all, and the helper
        // flag is cleared so cursor and input go back to local handling.
        if (!_local.IsBlocked)
        {
            _usingHelper = false;
            return _local.TryCapture(out frame);
        }

        // Keep asking the backend underneath as well, so it can tell as soon as it is no longer
        // blocked.
        _local.TryCapture(out _);

        // Reconnecting is tried at most every two seconds with a short timeout, so a missing
        // helper costs a capture call at most 400 ms now and then, not on every frame.
        if (!_helper.IsConnected && Environment.TickCount64 >= _nextAttempt)
        {
            _nextAttempt = Environment.TickCount64 + 2000;
            _helper.TryConnect(400);
        }

        if (_helper.TryCopyFrame(ref _frame, out int width, out int height, out int stride))
        {
            _usingHelper = true;
            frame = new CapturedFrame
            {
                Pixels = _frame.AsSpan(0, stride * height),
                Width = width,
                Height = height,
                Stride = stride,
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                HasContent = true,
            };
            return true;
        }

        // A connected helper with no new frame still counts as in use, so input keeps going to it
        // and the local cursor stays hidden between frames.
        _usingHelper = _helper.IsConnected;
        frame = default;
        return false;
    }

    public bool TryRepeatLast(out CapturedFrame frame)
    {
        // LastSize holds width, height and stride in that order; a repeat is only built after a
        // frame has actually been copied into the buffer.
        if (_usingHelper && _frame.Length > 0 && _helper.LastSize is { } size)
        {
            frame = new CapturedFrame
            {
                Pixels = _frame.AsSpan(0, size.Item3 * size.Item2),
                Width = size.Item1,
                Height = size.Item2,
                Stride = size.Item3,
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                HasContent = true,
            };
            return true;
        }

        return _local.TryRepeatLast(out frame);
    }

    public void RefreshMonitors() => _local.RefreshMonitors();

    public CursorState? GetCursor()
    {
        // The cursor from the interactive desk is in the wrong place, drawn at coordinates that
        // belong to a desk nobody is using; a null here makes the viewer keep its own instead.
        return _usingHelper ? null : _local.GetCursor();
    }

    public bool TrySendInput(in InputEvent input)
    {
        // Returning false leaves the input to the caller's normal path; the helper only takes
        // input while it is the one supplying the picture.
        if (!_usingHelper || !_helper.IsConnected)
        {
            return false;
        }
        _helper.Send(input);
        return true;
    }

    /// <summary>
    /// Asks the helper to raise Ctrl+Alt+Del, connecting to it first when the picture has not needed
    /// it yet. False when there is no helper to ask.
    /// </summary>
    public bool TrySendSecureAttention() => _helper.TryConnect(400) && _helper.SendSecureAttention();

    public void Dispose()
    {
        // The helper connection is closed first, and the local backend, which this class was
        // handed, is disposed with it.
        _helper.Dispose();
        _local.Dispose();
    }
}
