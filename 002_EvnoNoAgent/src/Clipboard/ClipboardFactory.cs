namespace EvnoNo.Agent.Clipboard;

/// <summary>
/// The clipboard of this machine, or null where there is none a session can use; the session then
/// carries on without clipboard sync.
/// </summary>
public static class ClipboardFactory
{
    public static IClipboardAccess? TryCreate()
    {
        return null;
    }
}
