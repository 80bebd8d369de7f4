using EvnoNo.Agent.Session;

namespace EvnoNo.App.ViewModels;

/// <summary>One recording on disk, formatted for the list.</summary>
public sealed class RecordingRowViewModel : ViewModelBase
{
    public RecordingRowViewModel(RecordingInfo info)
    {
        Info = info;
    }

    /// <summary>Handed to the player when the row is played.</summary>
    public RecordingInfo Info { get; }

    public string FileName => Path.GetFileName(Info.FilePath) ?? Info.SessionId;

    public string DisplayTime => $"{Info.StartedAt.ToLocalTime():dd.MM.yyyy HH:mm} ({Info.Duration:h\\:mm\\:ss})";

    public string SizeText => Info.SizeBytes < 1024 * 1024
        ? $"{Info.SizeBytes / 1024.0:0.#} KB"
        : $"{Info.SizeBytes / (1024.0 * 1024):0.#} MB";

    /// <summary>The machine the recording was made from.</summary>
    public string SourceLabel => string.IsNullOrWhiteSpace(Info.RemotePlatform)
        ? Info.RemoteName
        : $"{Info.RemoteName} ({Info.RemotePlatform})";
}
