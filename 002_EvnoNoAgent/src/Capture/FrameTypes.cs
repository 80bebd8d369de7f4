namespace EvnoNo.Agent.Capture;

/// <summary>
/// One captured frame. The pixel span aliases the shared readback surface and is only
/// valid until the next capture on the same capturer: consumers that keep pixels must
/// read, compare, or copy them before requesting another frame.
/// </summary>
public readonly ref struct CapturedFrame
{
    /// <summary>
    /// Row y starts at byte y * Stride; Stride may exceed the bytes of visible pixels in a row.
    /// </summary>
    public required ReadOnlySpan<byte> Pixels { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    public required int Stride { get; init; }

    /// <summary>
    /// Sub-rectangles the desktop reported as changed since the previous frame, when it
    /// could (DXGI dirty rects). Empty makes no statement - callers must diff themselves.
    /// </summary>
    public ReadOnlySpan<CaptureRect> DirtyRects { get; init; }

    /// <summary>
    /// Milliseconds since the Unix epoch.
    /// </summary>
    public required long TimestampUnixMs { get; init; }

    /// <summary>False when nothing changed since the last frame and the buffer is stale.</summary>
    public required bool HasContent { get; init; }
}

/// <summary>A changed region of the desktop, in that desktop's own coordinates.</summary>
public readonly record struct CaptureRect(int X, int Y, int Width, int Height);
