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
        reason = "This machine has no screen capture the session can use.";
        return null;
    }

    /// <summary>The input backend for this machine, paired with the capture it is shown through.</summary>
    public static IInputInjector? TryCreateInjector(IScreenCapture? capture)
    {
        return null;
    }
}
