using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>One row of the session history, formatted for display.</summary>
public sealed class SessionRowViewModel : ViewModelBase
{
    public SessionRowViewModel(SessionRecord record)
    {
        Record = record;
    }

    public SessionRecord Record { get; }

    public string StartedAtText => Record.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>The machine that was controlled.</summary>
    public string DisplayName => Record.HostDeviceName;

    /// <summary>Who connected, from which machine.</summary>
    public string ViewerDeviceShort => string.IsNullOrWhiteSpace(Record.InitiatedByUser)
        ? Record.ViewerDeviceName
        : $"{Record.InitiatedByUser} · {Record.ViewerDeviceName}";

    /// <summary>"relay" and "direct-tcp" are the server's words; anything direct shows the direct badge.</summary>
    public bool IsDirect => Record.TransportMode.StartsWith("direct", StringComparison.OrdinalIgnoreCase);

    /// <summary>A session without an end time is still running, or ended without saying so.</summary>
    public string DurationText => Record.EndedAt is { } ended
        ? (ended - Record.StartedAt).ToString(@"h\:mm\:ss")
        : "—";

    public string PayloadText => Size(Record.BytesTransferred);

    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}
