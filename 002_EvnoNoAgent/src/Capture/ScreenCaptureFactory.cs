using EvnoNo.Agent.Capture.Windows;
using EvnoNo.Agent.Capture.X11;
using EvnoNo.Agent.Helper;

namespace EvnoNo.Agent.Capture;

/// <summary>
/// Picks the capture and input backends this machine can run. Null means none: the session then
/// goes on without a picture (or without input) and tells the viewer why.
/// </summary>
public static class ScreenCaptureFactory
{
    /// <summary>The capture backend for this machine, or null with the reason there is none.</summary>
    public static IScreenCapture? TryCreate(out string? reason)
    {
        if (!OperatingSystem.IsWindows())
        {
            // The X display in $DISPLAY; without one the capture reports itself blocked and why.
            reason = null;
            return new X11ScreenCapture();
        }

        try
        {
            // Desktop duplication, with the lock-screen helper behind it for the desktops it cannot see.
            reason = null;
            return new SecureDesktopCapture(new DesktopDuplicationCapture());
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or InvalidOperationException)
        {
            reason = "This machine has no screen capture the session can use: " + ex.Message;
            return null;
        }
    }

    /// <summary>The input backend for this machine, paired with the capture it is shown through.</summary>
    public static IInputInjector? TryCreateInjector(IScreenCapture? capture)
    {
        if (capture is X11ScreenCapture { IsBlocked: false })
        {
            return new X11InputInjector();
        }

        if (OperatingSystem.IsWindows())
        {
            return new SendInputInjector(capture as SecureDesktopCapture);
        }

        return null;
    }
}
