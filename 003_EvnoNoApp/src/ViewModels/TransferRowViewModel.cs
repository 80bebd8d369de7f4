/*
 * Wraps a TransferStatus for one list row, exposing its fields for binding and building a one-line
 * status text from the error, the completion flag or the byte counts. The row keeps no state
 * beyond the status reference. Refresh raises change notifications so that bound views re-read the
 * values after the status changes.
 */
using EvnoNo.Agent.FileSystem;
using EvnoNo.App.Localization;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// One file in the Transfers list: a progress bar plus a byte/speed summary.
/// </summary>
public sealed class TransferRowViewModel : ViewModelBase
{
    public TransferRowViewModel(TransferStatus status)
    {
        Status = status;
    }

    public TransferStatus Status { get; }

    public string FileName => Status.FileName;

    /// <summary>"↑" for an upload, "↓" for a download.</summary>
    public string DirectionLabel => Status.IsUpload ? "↑" : "↓";

    public double Fraction => Status.Fraction;

    public bool IsComplete => Status.IsComplete;

    public string Detail
    {
        get
        {
            // An error message takes precedence over completion and progress, so a failed transfer
            // shows its error even if it is also marked complete.
            if (!string.IsNullOrEmpty(Status.Error))
            {
                return Status.Error!;
            }

            if (Status.IsComplete)
            {
                return Localizer.Get("TransferDone");
            }

            // Speed appears only when positive and is truncated to whole bytes; for example, 1536
            // of 10485760 bytes at 2048 B/s gives "1.5 KB / 10 MB  ·  2 KB/s".
            var speed = Status.BytesPerSecond;
            return speed > 0
                ? $"{Size(Status.BytesTransferred)} / {Size(Status.TotalBytes)}  ·  {Size((long)speed)}/s"
                : $"{Size(Status.BytesTransferred)} / {Size(Status.TotalBytes)}";
        }
    }

    /// <summary>
    /// FileName and DirectionLabel are not re-notified here, so bound views keep the first values
    /// they read for those two.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Fraction));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(IsComplete));
    }

    /// <summary>Human-readable byte count.</summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024L * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}
