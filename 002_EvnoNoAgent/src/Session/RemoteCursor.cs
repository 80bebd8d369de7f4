namespace EvnoNo.Agent.Session;

/// <summary>
/// Cursor position and shape received from the remote host.
/// </summary>
/// <param name="X"> Cursor X position.</param>
/// <param name="Y"> Cursor Y position.</param>
/// <param name="Bgra"> BGRA cursor bitmap pixels.</param>
/// <param name="Width"> Cursor bitmap width in pixels.</param>
/// <param name="Height"> Cursor bitmap height in pixels.</param>
/// <param name="HotspotX"> Cursor hotspot X offset.</param>
/// <param name="HotspotY"> Cursor hotspot Y offset.</param>
/// <param name="IsVisible"> Whether the remote cursor is currently visible.</param>
public sealed record RemoteCursor(
    float X,
    float Y,
    byte[]? Bgra,
    int Width,
    int Height,
    int HotspotX,
    int HotspotY,
    bool IsVisible);
