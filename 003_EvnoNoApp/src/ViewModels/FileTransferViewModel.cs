/*
 * A two-pane file browser: the local file system on one side, and on the other a remote host
 * reached through an attached ViewerSession, plus a newest-first list of transfer rows. Attach
 * calls Detach first, so only one session's TransferChanged event is followed, and then loads both
 * panes. Remote folder creation, deletion and upload each put their outcome in Error and then
 * relist the remote pane while keeping that outcome. Error serves as the page's status line, so it
 * holds success messages as well as failures.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using EvnoNo.Agent.FileSystem;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.App.ViewModels;

public sealed partial class FileTransferViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the settings used for the local display name and for the print-on-arrival flag.
    /// </summary>
    private ShellViewModel _shell;
    /// <summary>
    /// Null when no session is attached; each remote command copies it to a local first and returns
    /// early on null.
    /// </summary>
    private ViewerSession? _session;

    [ObservableProperty]
    private string _localPath;

    [ObservableProperty]
    private string _remotePath;

    [ObservableProperty]
    private FileRowViewModel? _selectedLocal;

    [ObservableProperty]
    private FileRowViewModel? _selectedRemote;

    [ObservableProperty]
    private string _sessionName;

    [ObservableProperty]
    private bool _hasSession;

    /// <summary>
    /// Status text for the page: failures, host refusals, and success messages such as the sent or
    /// received notices.
    /// </summary>
    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>False once the host said remote printing is off there.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintRemoteCommand))]
    private bool _canPrint = true;

    /// <summary>
    /// The local pane starts at the user profile but stays empty until Attach, or a local command,
    /// lists it.
    /// </summary>
    public FileTransferViewModel(ShellViewModel shell)
    {
        _shell = shell;
        _localPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _remotePath = string.Empty;
        _sessionName = string.Empty;
        LocalFiles = new ObservableCollection<FileRowViewModel>();
        RemoteFiles = new ObservableCollection<FileRowViewModel>();
        Transfers = new ObservableCollection<TransferRowViewModel>();
    }

    public ObservableCollection<FileRowViewModel> LocalFiles { get; }

    public ObservableCollection<FileRowViewModel> RemoteFiles { get; }

    public ObservableCollection<TransferRowViewModel> Transfers { get; }

    public string LocalName => _shell.Settings.ResolveDisplayName();

    /// <summary>The session the page follows, or null.</summary>
    public ViewerSession? Session => _session;

    public void Attach(ViewerSession session, string title)
    {
        Detach();
        _session = session;
        SessionName = title;
        HasSession = true;
        CanPrint = true;
        Error = null;
        // Detach removes this handler, and the Detach call at the top of this method stops a
        // second attach from subscribing twice.
        session.Files.TransferChanged += OnTransferChanged;
        // Both tasks are discarded; their errors still surface, because each method catches
        // exceptions into Error.
        _ = RefreshLocalAsync();
        _ = GoRemoteHomeAsync();
    }

    public void Detach()
    {
        var session = _session;
        if (session != null)
        {
            // A throw here is swallowed so that the state below is always cleared.
            try { session.Files.TransferChanged -= OnTransferChanged; }
            catch (InvalidOperationException) { }
        }

        // Transfers and the local pane are left as they are, so rows from an earlier session stay
        // visible.
        _session = null;
        HasSession = false;
        SessionName = string.Empty;
        RemoteFiles.Clear();
        RemotePath = string.Empty;
    }

    private void OnTransferChanged(TransferStatus status)
    {
        // The event can be raised off the UI thread, so the lookup and the collection changes are
        // posted to it.
        Dispatcher.UIThread.Post(() =>
        {
            // Rows are matched by Status.Id: the first event for an id adds a row at index 0
            // (newest first), and later events refresh that row in place.
            var existing = Transfers.FirstOrDefault(row => row.Status.Id == status.Id);
            if (existing != null)
            {
                existing.Refresh();
                return;
            }

            Transfers.Insert(0, new TransferRowViewModel(status));
        });
    }

    [RelayCommand]
    private void ClearFinished()
    {
        // ToList takes a snapshot, because removing from Transfers while the Where query is still
        // enumerating it would throw.
        foreach (var row in Transfers.Where(row => row.IsComplete).ToList())
        {
            Transfers.Remove(row);
        }
    }

    // ---------------- local pane ----------------

    public Task RefreshLocalAsync()
    {
        // Cleared first, so a blank or missing path leaves the pane empty rather than stale.
        LocalFiles.Clear();
        if (string.IsNullOrWhiteSpace(LocalPath) || !Directory.Exists(LocalPath))
        {
            return Task.CompletedTask;
        }

        try
        {
            var rows = new System.Collections.Generic.List<FileRowViewModel>();
            foreach (var directory in Directory.EnumerateDirectories(LocalPath))
            {
                var info = new DirectoryInfo(directory);
                if ((info.Attributes & FileAttributes.Hidden) != 0)
                {
                    continue;
                }

                // Directories get size 0, and hidden entries are skipped in both loops.
                rows.Add(new FileRowViewModel(info.Name, info.FullName, true, 0, info.LastWriteTimeUtc));
            }

            foreach (var file in Directory.EnumerateFiles(LocalPath))
            {
                var info = new FileInfo(file);
                if ((info.Attributes & FileAttributes.Hidden) != 0)
                {
                    continue;
                }

                rows.Add(new FileRowViewModel(info.Name, info.FullName, false, info.Length, info.LastWriteTimeUtc));
            }

            // 並びは SortKey の Ordinal 比較。CurrentCulture ではなく
            // Ordinal を使うのは、ロケールで並びが変わるとオペレータ間で見え方が
            // 食い違うため。
            foreach (var row in rows.OrderBy(row => row.SortKey, StringComparer.Ordinal))
            {
                LocalFiles.Add(row);
            }
        }
        catch (Exception ex)
        {
            // Rows are gathered in a list first, so a failure during enumeration leaves the pane
            // empty instead of half-filled.
            Error = ex.Message;
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task RefreshLocal() => RefreshLocalAsync();

    [RelayCommand]
    private Task OpenLocal(FileRowViewModel? row)
    {
        if (row == null || !row.IsDirectory)
        {
            return Task.CompletedTask;
        }

        LocalPath = row.FullPath;
        return RefreshLocalAsync();
    }

    [RelayCommand]
    private Task LocalUp()
    {
        // GetParent returns null at a root, so Up does nothing there.
        var parent = Directory.GetParent(LocalPath);
        if (parent != null)
        {
            LocalPath = parent.FullName;
            return RefreshLocalAsync();
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task LocalHome()
    {
        LocalPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return RefreshLocalAsync();
    }

    [RelayCommand]
    private Task NewLocalFolder()
    {
        try
        {
            // The folder name is a fixed localized string, and CreateDirectory does nothing if
            // that folder already exists.
            Directory.CreateDirectory(Path.Combine(LocalPath, EvnoNo.App.Localization.Localizer.Get("NewFolder")));
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        return RefreshLocalAsync();
    }

    [RelayCommand]
    private Task DeleteLocal()
    {
        var selected = SelectedLocal;
        if (selected == null)
        {
            return Task.CompletedTask;
        }

        try
        {
            if (selected.IsDirectory)
            {
                // recursive: true removes the whole subtree of the selected directory.
                Directory.Delete(selected.FullPath, recursive: true);
            }
            else
            {
                File.Delete(selected.FullPath);
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        return RefreshLocalAsync();
    }

    // ---------------- remote pane ----------------

    /// <summary>
    /// Refreshes the remote pane after an action without the listing's message, usually none,
    /// replacing the action's outcome (such as the host's reason for refusing it).
    /// </summary>
    private async Task RefreshRemoteKeepingOutcomeAsync()
    {
        // Example: a delete refused with a reason sets Error to that reason, the listing then sets
        // Error to null, and the reason is restored afterwards. When the outcome is null, the
        // listing's own error is kept.
        var outcome = Error;
        await RefreshRemoteAsync();
        Error = outcome ?? Error;
    }

    [RelayCommand]
    private async Task RefreshRemoteAsync()
    {
        var session = _session;
        // An empty RemotePath means no remote folder has been resolved yet, so there is nothing to
        // list.
        if (session == null || string.IsNullOrWhiteSpace(RemotePath))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var listing = await session.Files.ListDirectoryAsync(RemotePath);
            Error = listing.Error;
            // The old rows are cleared only after the await, so they stay visible while the
            // request runs. Entries are still shown even when listing.Error is set, and a
            // ModifiedUnixMs of 0 or less becomes the default timestamp.
            RemoteFiles.Clear();
            // 並びは SortKey の Ordinal 比較。CurrentCulture ではなく
            // Ordinal を使うのは、ロケールで並びが変わるとオペレータ間で見え方が
            // 食い違うため。
            foreach (var row in listing.Entries
                .Select(entry => new FileRowViewModel(
                    entry.Name,
                    entry.FullPath,
                    entry.Kind == FileEntryKind.Directory,
                    entry.Size,
                    entry.ModifiedUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(entry.ModifiedUnixMs) : default))
                .OrderBy(row => row.SortKey, StringComparer.Ordinal))
            {
                RemoteFiles.Add(row);
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            // Runs in finally, so IsBusy resets on failure too.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenRemoteAsync(FileRowViewModel? row)
    {
        if (row == null || !row.IsDirectory)
        {
            return;
        }

        RemotePath = row.FullPath;
        await RefreshRemoteAsync();
    }

    [RelayCommand]
    private async Task RemoteUpAsync()
    {
        // 末尾の区切りをすべて剥がし、最後のセパレータで切る。
        var trimmed = RemotePath.TrimEnd('/', '\\');
        // Example: "/home/user/" trims to "/home/user", at=5, giving "/home/". "C:\Users" gives
        // at=2, so "C:\". "C:\" trims to "C:", at=-1, so the path is left unchanged.
        var at = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        if (at < 0)
        {
            return;
        }

        // When at is 0, the path was like "/home" and the parent is the root "/". Otherwise the
        // separator is kept, so the result still ends with it.
        RemotePath = at == 0 ? trimmed.Substring(0, 1) : trimmed.Substring(0, at + 1);
        await RefreshRemoteAsync();
    }

    [RelayCommand]
    private Task RemoteHomeAsync() => GoRemoteHomeAsync();

    private async Task GoRemoteHomeAsync()
    {
        var session = _session;
        if (session == null)
        {
            return;
        }

        try
        {
            var drives = await session.Files.ListDrivesAsync();
            // The host's "Home" folder is preferred, then the first drive root, then an empty
            // path, which makes RefreshRemoteAsync return without listing.
            RemotePath = drives.WellKnownFolders.TryGetValue("Home", out var home) && !string.IsNullOrWhiteSpace(home)
                ? home
                : drives.Drives.FirstOrDefault()?.Root ?? string.Empty;
            await RefreshRemoteAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private async Task NewRemoteFolderAsync()
    {
        var session = _session;
        if (session == null)
        {
            return;
        }

        try
        {
            // Join picks up the separator style of RemotePath, so the new path follows the host's
            // convention.
            var path = Join(RemotePath, EvnoNo.App.Localization.Localizer.Get("NewFolder"));
            var result = await session.Files.CreateDirectoryAsync(path);
            Error = result.Error;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        await RefreshRemoteKeepingOutcomeAsync();
    }

    [RelayCommand]
    private async Task DeleteRemoteAsync()
    {
        var session = _session;
        var row = SelectedRemote;
        if (session == null || row == null)
        {
            return;
        }

        try
        {
            // Passing IsDirectory tells the host which kind of entry to delete.
            var result = await session.Files.DeleteAsync(row.FullPath, row.IsDirectory);
            Error = result.Error;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        await RefreshRemoteKeepingOutcomeAsync();
    }

    // ---------------- transfer ----------------

    [RelayCommand]
    private async Task UploadAsync()
    {
        var session = _session;
        if (session == null)
        {
            Error = EvnoNo.App.Localization.Localizer.Get("TransferNoSession");
            return;
        }

        // Each guard puts a localized reason in Error instead of failing silently.
        if (SelectedLocal == null)
        {
            Error = EvnoNo.App.Localization.Localizer.Get("TransferPickLocal");
            return;
        }

        if (SelectedLocal.IsDirectory)
        {
            Error = EvnoNo.App.Localization.Localizer.Get("TransferFoldersUnsupported");
            return;
        }

        // IsDirectory ガードを通過した時点で FileRowViewModel は確定している。
        var row = SelectedLocal;

        Error = null;
        IsBusy = true;
        try
        {
            // The remote target keeps the local file name. If RemotePath is empty, Join returns
            // just that name.
            await session.Files.UploadAsync(row.FullPath, Join(RemotePath, row.Name));
            Error = EvnoNo.App.Localization.Localizer.Format("TransferSent", row.Name);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // Relisting keeps the sent message in Error unless the upload failed, in which case the
        // failure text is kept.
        await RefreshRemoteKeepingOutcomeAsync();
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        var session = _session;
        if (session == null)
        {
            Error = EvnoNo.App.Localization.Localizer.Get("TransferNoSession");
            return;
        }

        if (SelectedRemote == null)
        {
            Error = EvnoNo.App.Localization.Localizer.Get("TransferPickRemote");
            return;
        }

        if (SelectedRemote.IsDirectory)
        {
            Error = EvnoNo.App.Localization.Localizer.Get("TransferFoldersUnsupported");
            return;
        }

        var row = SelectedRemote;

        Error = null;
        IsBusy = true;
        try
        {
            // ResolveLocalTarget throws IOException for a name that does not land directly inside
            // LocalPath, and the catch below shows that as Error.
            await session.Files.DownloadAsync(row.FullPath, ResolveLocalTarget(LocalPath, row.Name));
            Error = EvnoNo.App.Localization.Localizer.Format("TransferReceived", row.Name);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // RefreshLocalAsync sets Error only when it fails, so the received message survives the
        // relist.
        await RefreshLocalAsync();
    }

    /// <summary>The host renders the remote file to a PDF, which comes back into the download folder.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintRemoteAsync()
    {
        var session = _session;
        var row = SelectedRemote;
        // One guard covers all three cases. A selected directory is reported with the same message
        // as no selection.
        if (session == null || row == null || row.IsDirectory)
        {
            Error = EvnoNo.App.Localization.Localizer.Get(session == null ? "TransferNoSession" : "TransferPickRemote");
            return;
        }

        Error = null;
        IsBusy = true;
        try
        {
            // Whatever RequestPrintAsync returns is put into the received message. The
            // print-on-arrival setting is passed through unchanged.
            var pdf = await session.RequestPrintAsync(row.FullPath, _shell.Settings.PrintOnArrival);
            Error = EvnoNo.App.Localization.Localizer.Format("TransferReceived", pdf);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Disables the print command until the next Attach, which sets CanPrint back to true.
            CanPrint = false;
            Error = ex.Message;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>ローカルフォルダ直下に置くファイルのフルパスを求める。</summary>
    private static string ResolveLocalTarget(string directory, string name)
    {
        // Example: directory "/home/u/Downloads/" with name "a.txt" gives parent
        // "/home/u/Downloads", which equals baseFull, so the path is returned. "../x" resolves to
        // parent "/home/u", "sub/a.txt" to ".../Downloads/sub", and "" to the base itself; all
        // three mismatch and throw. The comparison is ordinal, so it is case-sensitive.
        var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var target = Path.GetFullPath(Path.Combine(baseFull, name));
        var parent = Path.GetDirectoryName(target);
        if (parent == null
            || !string.Equals(Path.TrimEndingDirectorySeparator(parent), baseFull, StringComparison.Ordinal)
            || string.IsNullOrEmpty(Path.GetFileName(target)))
        {
            throw new IOException($"Invalid file name: {name}");
        }

        return target;
    }

    /// <summary>OS 流のパス結合。区切り文字は既存パスの流儀に合わせる。</summary>
    private static string Join(string directory, string name)
    {
        // With no directory, the bare name is returned.
        if (string.IsNullOrEmpty(directory))
        {
            return name;
        }

        // Example: "C:\Users\" joined with "x" gives "C:\Users\x", and "/home/u/" gives
        // "/home/u/x". "/" trims to empty, giving "/x".
        var separator = directory.Contains('\\') ? '\\' : '/';
        return directory.TrimEnd('/', '\\') + separator + name;
    }
}
