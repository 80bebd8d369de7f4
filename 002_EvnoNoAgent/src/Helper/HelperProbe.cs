using System.Runtime.Versioning;

namespace EvnoNo.Agent.Helper;

/// <summary>
/// A report on whether the system desk can be reached right now.
/// </summary>
public sealed record HelperProbeResult(bool Connected, string? Desktop, int Frames, int Width, int Height, string? Problem);

/// <summary>
/// The questions a person asks when the system desk is blank: is there a helper, does it
/// answer, does it send a picture, and does it move the mouse.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HelperProbe
{
    /// <summary>
    /// Long enough for a helper that is starting up, short enough that a missing helper is reported
    /// quickly rather than looking like a hang.
    /// </summary>
    private const int ConnectTimeoutMs = 2000;
    private const int PollMs = 50;
    private const int MoveSettleMs = 400;

    /// <summary>
    /// Connects to the helper and reports what comes back, for this long.
    ///
    /// A frame that never arrives says the helper's loop has stopped even though its pipe is
    /// still open, so this is a report rather than a wait.
    /// </summary>
    public static HelperProbeResult Run(TimeSpan wait)
    {
        using var helper = new HelperClient();
        if (!helper.TryConnect(ConnectTimeoutMs))
        {
            // The client's own problem is preferred when it has one; otherwise the install status
            // separates a service that is running with a pipe that did not answer from a helper
            // that is not installed at all.
            return new HelperProbeResult(
                false, null, 0, 0, 0,
                helper.LastProblem ?? (HelperInstall.Status() == HelperStatus.Running
                    ? "The service is running but its pipe did not answer."
                    : "The helper is not installed."));
        }

        int frames = 0, width = 0, height = 0;
        var buffer = Array.Empty<byte>();
        // The whole wait is spent polling even after the first frame, so the count shows whether
        // frames keep coming, not only whether one arrived.
        var deadline = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < deadline)
        {
            if (helper.TryCopyFrame(ref buffer, out int w, out int h, out _))
            {
                frames++;
                // Only the last frame's size is kept, so a resolution change during the wait
                // reports the newer size.
                width = w;
                height = h;
            }
            Thread.Sleep(PollMs);
        }
        return new HelperProbeResult(true, helper.Desktop, frames, width, height,
            frames == 0 ? "Connected, but no picture arrived." : null);
    }

    /// <summary>
    /// Moves the mouse by way of the helper and reports where it ended up.
    /// </summary>
    public static string MoveCursor(float x, float y)
    {
        using var helper = new HelperClient();
        if (!helper.TryConnect(ConnectTimeoutMs))
        {
            return helper.LastProblem ?? "not connected";
        }

        var (startX, startY) = HelperNative.CursorPosition();
        var (screenWidth, screenHeight) = HelperNative.PrimaryScreen();

        // Move takes fractions of the screen, not pixels, which is why the return trip below
        // divides by the screen size.
        helper.Send(Protocol.Messages.InputEvent.Move(x, y));
        // Gives the helper time to deliver the move before the position is read; read too soon and
        // a working helper looks as though it did nothing.
        Thread.Sleep(MoveSettleMs);

        var (endX, endY) = HelperNative.CursorPosition();

        // Put it back where it was, because this is a diagnostic rather than an input the person
        // asked for, and a mouse left somewhere new would be a change that nobody requested.
        helper.Send(Protocol.Messages.InputEvent.Move(
            (float)startX / Math.Max(screenWidth, 1),
            (float)startY / Math.Max(screenHeight, 1)));

        return $"cursor went from {startX},{startY} to {endX},{endY}";
    }
}
