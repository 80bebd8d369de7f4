/*
 * A record for one entry in a remote file listing, with computed display values: icon and size
 * label depend on IsDirectory, the modified time is shown in local time unless it is unset, and
 * SortKey orders directories first.
 */
namespace EvnoNo.App.ViewModels;

/// <summary>A single row in the remote file browser.</summary>
public sealed record FileRowViewModel(string Name, string FullPath, bool IsDirectory, long Size, DateTimeOffset Modified)
{
    public string Icon => this.IsDirectory ? "\uE8B7" : "\uE8A5";

    /// <summary>Human-readable size, empty for directories.</summary>
    public string SizeLabel => this.IsDirectory ? string.Empty : Format(this.Size);

    /// <summary>
    /// An unset (default) timestamp shows as an empty label.
    /// </summary>
    public string ModifiedLabel => this.Modified == default ? string.Empty : this.Modified.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>Directories sort before files, then alphabetically.</summary>
    public string SortKey => (this.IsDirectory ? "0" : "1") + this.Name.ToLowerInvariant();

    private static string Format(long bytes)
    {
        // Units are 1024-based, so 1536 bytes gives "1.5 KB" and 1023 gives "1023 B".
        const long Kb = 1024, Mb = 1024 * 1024, Gb = 1024 * 1024 * 1024;
        return bytes switch
        {
            >= Gb => $"{bytes / (double)Gb:0.##} GB",
            >= Mb => $"{bytes / (double)Mb:0.#} MB",
            >= Kb => $"{bytes / (double)Kb:0.#} KB",
            _ => $"{bytes} B",
        };
    }
}
