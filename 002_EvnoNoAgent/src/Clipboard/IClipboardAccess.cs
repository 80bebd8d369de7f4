namespace EvnoNo.Agent.Clipboard;

/// <summary>
/// This machine's clipboard, as <see cref="ClipboardSync"/> reads and writes it. Calls come from one
/// polling task at a time.
/// </summary>
public interface IClipboardAccess : IDisposable
{
    /// <summary>The text on the clipboard, or null when it holds none.</summary>
    string? GetText();

    void SetText(string text);

    /// <summary>The files copied to the clipboard, as full paths; null or empty when it holds none.</summary>
    IReadOnlyList<string>? GetFiles();

    /// <summary>Puts files on the clipboard, as a copy of these paths.</summary>
    void SetFiles(IReadOnlyList<string> paths);
}
