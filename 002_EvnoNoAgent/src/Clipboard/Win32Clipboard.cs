using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace EvnoNo.Agent.Clipboard;

/// <summary>
/// The Windows clipboard: Unicode text and copied files (the shell's drop list).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class Win32Clipboard : IClipboardAccess
{
    /// <summary>
    /// The standard clipboard formats: Unicode text and the shell's drop list of copied files.
    /// </summary>
    private const uint UnicodeText = 13;
    private const uint Drop = 15;
    /// <summary>
    /// The clipboard accepts only movable global memory.
    /// </summary>
    private const uint Moveable = 0x0002;
    /// <summary>
    /// The DROPFILES header: 4-byte offset, 8-byte point, 4-byte non-client flag and 4-byte wide
    /// flag, so 20 bytes.
    /// </summary>
    private const int DropFilesSize = 20;

    public string? GetText()
    {
        if (!Open()) return null;
        try
        {
            var handle = GetClipboardData(UnicodeText);
            // Zero means the clipboard has nothing in this format.
            if (handle == 0) return null;
            var pointer = GlobalLock(handle);
            if (pointer == 0) return null;
            // Reads up to the first null, so the terminator must be there.
            try { return Marshal.PtrToStringUni(pointer); }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }

    public void SetText(string text)
    {
        // The null terminator adds two bytes in UTF-16, e.g. "ab" becomes 6 bytes.
        var bytes = System.Text.Encoding.Unicode.GetBytes(text + "\0");
        Put(UnicodeText, bytes);
    }

    public IReadOnlyList<string>? GetFiles()
    {
        if (!Open()) return null;
        try
        {
            var handle = GetClipboardData(Drop);
            if (handle == 0) return null;
            // The index 0xFFFFFFFF asks for the number of files instead of a name.
            var count = DragQueryFile(handle, 0xFFFFFFFF, null, 0);
            var files = new List<string>((int)count);
            for (uint i = 0; i < count; i++)
            {
                // The length leaves out the terminating null, so one more character is allowed for
                // it.
                var length = DragQueryFile(handle, i, null, 0);
                var name = new StringBuilder((int)length + 1);
                DragQueryFile(handle, i, name, length + 1);
                files.Add(name.ToString());
            }
            return files;
        }
        finally { CloseClipboard(); }
    }

    public void SetFiles(IReadOnlyList<string> paths)
    {
        // DROPFILES: the offset of the list, a point, the non-client flag and the wide flag, then
        // the paths, each ending in a null and the list in one more.
        var list = System.Text.Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var bytes = new byte[DropFilesSize + list.Length];
        // The list starts right after the header, at offset 20.
        BitConverter.TryWriteBytes(bytes.AsSpan(0), DropFilesSize);
        // Offset 16 is the wide flag: 1 marks the paths as UTF-16. The point and non-client flag
        // stay zero.
        BitConverter.TryWriteBytes(bytes.AsSpan(16), 1);
        list.CopyTo(bytes, DropFilesSize);
        Put(Drop, bytes);
    }

    public void Dispose()
    {
    }

    private static void Put(uint format, byte[] bytes)
    {
        var memory = GlobalAlloc(Moveable, (nuint)bytes.Length);
        if (memory == 0) return;
        var pointer = GlobalLock(memory);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        GlobalUnlock(memory);
        // Until the memory is handed over, this method must free it on every path.
        if (!Open())
        {
            GlobalFree(memory);
            return;
        }
        try
        {
            // Removes the previous content in every format, so only this format is left.
            EmptyClipboard();
            // On success the clipboard owns the memory.
            if (SetClipboardData(format, memory) == 0)
                GlobalFree(memory);
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Another program may hold the clipboard for a moment, so opening is tried a few times.</summary>
    private static bool Open()
    {
        // At most 10 tries, 20 ms apart, so about 200 ms of waiting before giving up.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(0)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(nint drop, uint index, StringBuilder? file, uint length);
}
