using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Capture;

/// <summary>
/// A screen-capture backend: what the host sends as the session picture. One instance per session,
/// used from one thread at a time.
/// </summary>
public interface IScreenCapture : IDisposable
{
    /// <summary>Every monitor this backend can capture, in the virtual desktop's coordinates.</summary>
    IReadOnlyList<MonitorDescriptor> Monitors { get; }

    /// <summary>Index into <see cref="Monitors"/> of the monitor captured; applies from the next frame.</summary>
    int ActiveMonitor { get; set; }

    /// <summary>Short name of the backend, for diagnostics.</summary>
    string BackendName { get; }

    /// <summary>True while the desktop cannot be seen (locked, secure desktop, no display).</summary>
    bool IsBlocked { get; }

    /// <summary>Why <see cref="IsBlocked"/> is true; null while it is not.</summary>
    string? BlockedReason { get; }

    /// <summary>
    /// Captures the active monitor. False when no frame could be taken; a frame with
    /// <see cref="CapturedFrame.HasContent"/> false means nothing changed.
    /// </summary>
    bool TryCapture(out CapturedFrame frame);

    /// <summary>Hands back the last captured picture again, for a key frame while the desktop is idle.</summary>
    bool TryRepeatLast(out CapturedFrame frame);

    /// <summary>Reads the monitor layout again, after a display change.</summary>
    void RefreshMonitors();

    /// <summary>The pointer, or null when this backend cannot tell (the viewer then keeps its own cursor).</summary>
    CursorState? GetCursor();
}
