namespace EvnoNo.Agent.Clipboard;

/// <summary>
/// The clipboard of this machine, or null where there is none a session can use; the session then
/// carries on without clipboard sync.
/// </summary>
public static class ClipboardFactory
{
    public static IClipboardAccess? TryCreate()
    {
        // Off Windows the clipboard is the X display's, through xclip.
        if (!OperatingSystem.IsWindows() && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            return new X11Clipboard();
        }

        if (OperatingSystem.IsWindows())
        {
            return new Win32Clipboard();
        }

        return null;
    }
}
