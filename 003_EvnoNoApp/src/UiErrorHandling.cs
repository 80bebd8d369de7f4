using Avalonia.Platform.Storage;

namespace EvnoNo.App;

/// <summary>UI-wide services for code that has no window of its own.</summary>
public static class UiErrorHandling
{
    /// <summary>The main window's storage provider, set when the window is created.</summary>
    public static IStorageProvider? StorageProvider { get; set; }
}
