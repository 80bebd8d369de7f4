/*
 * Drives an update dialog through the phases of UpdatePhase, which is the single piece of state
 * that all its flags and the Title are computed from. Built with a known release, it starts at
 * Available; built with a check delegate, it runs the check at once and lands on UpToDate,
 * CheckFailed or Available, raising Found on an offer. Installing on Windows downloads to the temp
 * folder, checks the SHA-256 when one is given, hands the file to SelfUpdater and shuts the app
 * down; elsewhere it opens a download page in the browser. _work links a running install to
 * Dismiss, which cancels it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.App.Localization;
using EvnoNo.App.Models;
using EvnoNo.App.Views;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>Where the update stands.</summary>
public enum UpdatePhase
{
    Checking,
    UpToDate,
    CheckFailed,
    Available,
    Downloading,
    Verifying,
    Installing,
    Failed,
}

/// <summary>
/// The whole update lifecycle and every word on it, so the windows that do it differ only
/// in chrome: the splash flow (required) and the manual Settings flow (dismissable).
/// </summary>
public sealed partial class UpdateViewModel : ModalViewModel
{
    /// <summary>
    /// Null when built from a known release, so CheckAsync returns immediately and only the second
    /// constructor can ever check.
    /// </summary>
    private readonly Func<CancellationToken, Task<UpdateCheckResponse?>>? _check;
    private ReleaseInfo? _release;
    /// <summary>
    /// Created for each install; Dismiss cancels it, which ends the download or hash wait with an
    /// OperationCanceledException that InstallAsync turns into Failed.
    /// </summary>
    private CancellationTokenSource? _work;

    public UpdateViewModel(ReleaseInfo release, bool required, string currentVersion)
    {
        CurrentVersion = currentVersion;
        Offer(release, required);
    }

    public UpdateViewModel(string currentVersion, Func<CancellationToken, Task<UpdateCheckResponse?>> check)
    {
        CurrentVersion = currentVersion;
        _check = check;
        // The check runs without being awaited. Its first steps are synchronous, so the instance
        // is already in Checking when the constructor returns.
        CheckAsync();
    }

    /// <summary>Raised with this offer when a check turns up a newer release.</summary>
    public event Action<UpdateViewModel>? Found;

    /// <summary>An offer the owner dismissed earlier comes back when they choose to.</summary>
    public UpdateViewModel Reopen()
    {
        // A closed instance cannot be shown again, so a new one is built with the same release and
        // required flag. An open instance, or one that never got a release, is returned unchanged.
        return IsClosed && _release is not null
            ? new UpdateViewModel(_release, IsRequired, CurrentVersion)
            : this;
    }

    /// <summary>
    /// Before any offer this shows the running version.
    /// </summary>
    public string Version => _release?.Version ?? CurrentVersion;
    public string CurrentVersion { get; }
    public string Channel => _release?.Channel ?? "stable";
    public string? Notes => _release?.Notes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(_release?.Notes);
    public bool IsVerifiable => !string.IsNullOrWhiteSpace(_release?.Sha256);
    /// <summary>
    /// Empty when the size is unknown or zero, so the view shows nothing rather than "0.0 MB".
    /// </summary>
    public string SizeText => _release is { SizeBytes: > 0 } release ? Megabytes(release.SizeBytes) : string.Empty;

    /// <summary>
    /// A required update can be dismissed only once it has failed.
    /// </summary>
    public override bool CanDismiss => !IsRequired || Phase == UpdatePhase.Failed;
    public bool IsChecking => Phase == UpdatePhase.Checking;
    public bool IsUpToDate => Phase == UpdatePhase.UpToDate;
    public bool IsCheckFailed => Phase == UpdatePhase.CheckFailed;
    public bool IsOffer => Phase is UpdatePhase.Available or UpdatePhase.Failed;
    public bool IsDownloading => Phase == UpdatePhase.Downloading;
    public bool IsVerifying => Phase == UpdatePhase.Verifying;
    public bool IsInstalling => Phase == UpdatePhase.Installing;
    public bool IsFailed => Phase == UpdatePhase.Failed;
    public bool IsBusy => Phase is UpdatePhase.Downloading or UpdatePhase.Verifying or UpdatePhase.Installing;
    public bool CanClose => CanDismiss && !IsBusy;
    /// <summary>
    /// Release details stay hidden during the check phases, even if a release was set.
    /// </summary>
    public bool ShowRelease => _release is not null && Phase is not (UpdatePhase.Checking or UpdatePhase.UpToDate or UpdatePhase.CheckFailed);

    /// <summary>
    /// Available and Failed both fall through to the default title.
    /// </summary>
    public string Title => Phase switch
    {
        UpdatePhase.Checking => Localizer.Get("UpdateChecking"),
        UpdatePhase.UpToDate => Localizer.Get("UpdateUpToDate"),
        UpdatePhase.CheckFailed => Localizer.Get("UpdateCheck"),
        UpdatePhase.Downloading => Localizer.Get("UpdateDownloading"),
        UpdatePhase.Verifying => Localizer.Get("UpdateVerifying"),
        UpdatePhase.Installing => Localizer.Get("UpdateRestarting"),
        _ => Localizer.Get("UpdateAvailable"),
    };

    public string UpToDateDetail => string.Format(Localizer.Get("UpdateUpToDateDetail"), CurrentVersion);

    /// <summary>
    /// Changing the required flag changes whether the dialog may close, so both dependants are
    /// refreshed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDismiss), nameof(CanClose))]
    private bool _isRequired;

    /// <summary>
    /// Every flag and the Title derive from Phase, so one assignment to it refreshes the whole
    /// view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsChecking), nameof(IsUpToDate), nameof(IsCheckFailed), nameof(IsOffer),
        nameof(IsDownloading), nameof(IsVerifying), nameof(IsInstalling), nameof(IsFailed), nameof(IsBusy),
        nameof(ShowRelease), nameof(CanDismiss), nameof(CanClose), nameof(Title))]
    private UpdatePhase _phase;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    private string? _error;

    public override void Dismiss()
    {
        // Ignored while a required update has not failed, so a splash-style dialog cannot be
        // closed early.
        if (!CanDismiss)
        {
            return;
        }

        _work?.Cancel();
        base.Dismiss();
    }

    /// <summary>
    /// The release-derived properties are computed rather than observable, so their change
    /// notifications are raised by hand after _release is replaced.
    /// </summary>
    private void Offer(ReleaseInfo release, bool required)
    {
        _release = release;
        IsRequired = required;
        Phase = UpdatePhase.Available;
        OnPropertyChanged(nameof(Version));
        OnPropertyChanged(nameof(Channel));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(IsVerifiable));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(ShowRelease));
    }

    /// <summary>
    /// Also exposed as a command, so a failed check can be retried from the view.
    /// </summary>
    [RelayCommand]
    private async Task CheckAsync()
    {
        if (_check is null)
        {
            return;
        }

        Phase = UpdatePhase.Checking;
        Error = null;
        // A check is a network round-trip that usually finishes sooner than the eye can
        // register. Flashing through the states reads as a glitch, not as work being done.
        var minimum = Task.Delay(900);
        UpdateCheckResponse? result;
        try
        {
            // CancellationToken.None means dismissing the dialog does not stop a check. Failures
            // other than the three caught types propagate out of the command.
            result = await _check(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            result = null;
        }

        // Every outcome, failure included, waits out the 900 ms floor.
        await minimum.ConfigureAwait(true);
        if (result is null)
        {
            Phase = UpdatePhase.CheckFailed;
        }
        else if (result.UpdateAvailable && result.Release is { } release)
        {
            // Offer runs before Found, so listeners receive an instance that is already in
            // Available with its release set.
            Offer(release, result.UpdateRequired);
            Found?.Invoke(this);
        }
        else
        {
            Phase = UpdatePhase.UpToDate;
        }
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Guards against starting a second install while one is running.
        if (IsBusy || _release is null)
        {
            return;
        }

        Error = null;
        Progress = 0;
        ProgressText = null;
        _work = new CancellationTokenSource();
        try
        {
            // There is no in-place install outside Windows, so the user is sent to a download page
            // and the dialog closes.
            if (!OperatingSystem.IsWindows())
            {
                OpenDownloadPage();
                Close();
                return;
            }

            Phase = UpdatePhase.Downloading;
            var file = await DownloadAsync(_work.Token).ConfigureAwait(true);
            // A null file means the hash did not match; DownloadAsync has already set Error.
            if (file is null)
            {
                Phase = UpdatePhase.Failed;
                return;
            }

            Phase = UpdatePhase.Installing;
            SelfUpdater.ReplaceAndRestart(file, null);
            // Keeps the Installing state on screen for 1.2 s before the app shuts down.
            await Task.Delay(1200).ConfigureAwait(true);
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                if (lifetime.MainWindow is MainWindow window)
                {
                    window.AllowClose();
                }

                lifetime.Shutdown();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or OperationCanceledException or Win32Exception or UnauthorizedAccessException)
        {
            // Native error code 1223 gets the localized elevation-declined text; every other
            // failure shows the exception's own message.
            Error = exception is Win32Exception { NativeErrorCode: 1223 }
                ? Localizer.Get("UpdateElevationDeclined")
                : exception.Message;
            Phase = UpdatePhase.Failed;
        }
    }

    private async Task<string?> DownloadAsync(CancellationToken cancellationToken)
    {
        var release = _release!;
        // The random GUID ("N" format, 32 hex digits without dashes) keeps repeated downloads of
        // the same version from colliding. The extension is taken from the download URL.
        var target = Path.Combine(Path.GetTempPath(), $"EvnoNo-{release.Version}-{Guid.NewGuid():N}{Path.GetExtension(release.DownloadUrl)}");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead streams the body instead of buffering it, which is what lets
        // progress be reported while it arrives.
        using var response = await http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(true);
        response.EnsureSuccessStatusCode();
        // Falls back to the release's stated size when there is no Content-Length. If both are
        // missing, total is 0 and only bytes and rate are shown.
        var total = response.Content.Headers.ContentLength ?? release.SizeBytes;
        long read = 0;
        var clock = Stopwatch.StartNew();
        var lastShown = TimeSpan.Zero;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(true))
        await using (var file = File.Create(target))
        {
            var buffer = new byte[81920];
            int count;
            while ((count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(true)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(true);
                read += count;
                // Reporting per 80 KB chunk floods the dispatcher on a fast line; the bar
                // stays visibly continuous at this cadence.
                if (clock.Elapsed - lastShown >= TimeSpan.FromMilliseconds(120) || read == total)
                {
                    // The read == total case forces a final update even if the last chunk lands
                    // inside the 120 ms window.
                    lastShown = clock.Elapsed;
                    if (total > 0)
                    {
                        // For example, 30 MB read of 120 MB gives 25.
                        Progress = read * 100.0 / total;
                    }

                    // The 0.001 s floor avoids dividing by zero on the very first chunk. For
                    // example, 12 MB after 4 s gives 3.0 MB/s.
                    var rate = read / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    ProgressText = total > 0
                        ? $"{Megabytes(read)} / {Megabytes(total)}  ·  {Megabytes((long)rate)}/s"
                        : $"{Megabytes(read)}  ·  {Megabytes((long)rate)}/s";
                }
            }
        }

        // Forced to 100 because the received size may not match total, or total may be unknown.
        Progress = 100;
        var expected = release.Sha256;
        // With no published hash, the file is returned unchecked.
        if (!string.IsNullOrEmpty(expected))
        {
            Phase = UpdatePhase.Verifying;
            await using var stream = File.OpenRead(target);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(true);
            var actual = Convert.ToHexString(hash);
            // The digest is quick enough that the label would otherwise flash by unread.
            await Task.Delay(500, cancellationToken).ConfigureAwait(true);
            // ToHexString produces uppercase hex; the comparison ignores case and strips dashes
            // from the expected value.
            if (!actual.Equals(expected.Replace("-", string.Empty), StringComparison.OrdinalIgnoreCase))
            {
                // The read handle is closed first, because Windows cannot delete a file that is
                // still open.
                stream.Close();
                File.Delete(target);
                Error = Localizer.Get("UpdateHashMismatch");
                return null;
            }
        }

        return target;
    }

    private void OpenDownloadPage()
    {
        var release = _release!;
        // Picks a platform key: Apple silicon or Intel on macOS, and "linux" for anything else.
        var platform = OperatingSystem.IsMacOS()
            ? System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
              System.Runtime.InteropServices.Architecture.Arm64 ? "macos-arm64" : "macos-x64"
            : "linux";
        // With no entry for that platform, the generic download URL is used.
        var url = release.Downloads.FirstOrDefault(download => download.Platform == platform)?.Url
                  ?? release.DownloadUrl;
        // UseShellExecute hands the URL to the system's default handler instead of running it as a
        // program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static string Megabytes(long bytes)
    {
        // Divides by 1024 twice and keeps one decimal, so 1572864 bytes gives "1.5 MB". The
        // decimal separator follows the current culture.
        return $"{bytes / 1024.0 / 1024:0.0} MB";
    }
}
