namespace EvnoNo.Agent.Capture;

/// <summary>
/// The host pointer at one moment: the position as fractions (0..1) of the active monitor, like
/// <see cref="Protocol.Messages.InputEvent"/> pointer coordinates, and the shape as BGRA pixels.
/// </summary>
/// <param name="X">Pointer X, 0..1 across the active monitor.</param>
/// <param name="Y">Pointer Y, 0..1 down the active monitor.</param>
/// <param name="IsVisible">False while the pointer is hidden.</param>
/// <param name="ShapeId">Changes whenever the shape changes, so the shape is only sent again then.</param>
/// <param name="Bgra">Shape pixels, Width × Height × 4 bytes, premultiplied BGRA; null when unknown.</param>
/// <param name="Width">Shape width in pixels.</param>
/// <param name="Height">Shape height in pixels.</param>
/// <param name="HotspotX">Hotspot X offset in the shape.</param>
/// <param name="HotspotY">Hotspot Y offset in the shape.</param>
public sealed record CursorState(
    float X,
    float Y,
    bool IsVisible,
    long ShapeId,
    byte[]? Bgra,
    int Width,
    int Height,
    int HotspotX,
    int HotspotY);
