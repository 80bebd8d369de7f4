using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Encoding;
using EvnoNo.Agent.FileSystem;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Transport;
using EvnoNo.Agent.Tunnels;
using EvnoNo.App.Localization;
using EvnoNo.App.Models;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.App.ViewModels;

public sealed partial class SessionWindowViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;
    private long _lastReceivedBytes;
    private long _lastSentBytes;
    private bool _isBackground;
    private bool _applyingLayout;
    private bool _elevating;
    private long _remoteDiskBytesPerSecond;
    private readonly DispatcherTimer _statsTimer;
    private readonly DispatcherTimer _thumbnailTimer;
    private SessionRecorder? _recorder;

    [ObservableProperty] private string _title;
    [ObservableProperty] private string _statusLine = "";
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private string _recordingLabel = "";
    [ObservableProperty] private bool _scaleToFit = true;
    [ObservableProperty] private bool _showRemoteCursor = true;

    /// <summary>
    /// Screen and input blanking for the controlled machine.
    /// </summary>
    [ObservableProperty] private bool _blankRemoteScreen;
    [ObservableProperty] private bool _blockRemoteInput;
    [ObservableProperty] private bool _lockOnDisconnect;

    /// <summary>
    /// The desk canvas without the window's own title bar. The remote control banner
    /// lives inside the canvas; pulling it out to a floating bar is what this is for.
    /// </summary>
    [ObservableProperty]
    private bool _isFullScreen;

    [ObservableProperty] private bool _isChatOpen;

    /// <summary>Keep the floating bar showing even when the pointer leaves it.</summary>
    [ObservableProperty] private bool _toolbarPinned;

    /// <summary>
    /// Whether the floating bar is asked for, independently of whether the pointer is over
    /// it. Hover only says where the pointer is. The bar has to appear before the pointer
    /// reaches it, and being up already must not be conditional on staying there.
    /// </summary>
    [ObservableProperty] private bool _toolbarWanted;
    [ObservableProperty] private bool _isFilesOpen;
    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private bool _isNetworkBusy;
    [ObservableProperty] private bool _isDiskBusy;
    [ObservableProperty] private string _networkRate = "—";
    [ObservableProperty] private string _diskRate = "—";
    [ObservableProperty] private string _remoteLoad = "";
    [ObservableProperty] private bool _isEnded;
    [ObservableProperty] private string _endedReason = "";
    [ObservableProperty] private string _endedTitle = "";
    [ObservableProperty] private string _chatDraft = "";
    [ObservableProperty] private string _elevationMessage = "";
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private string? _lastScreenshot;
    private DispatcherTimer? _toastTimer;

    [ObservableProperty] private MonitorDescriptor? _selectedMonitor;
    [ObservableProperty] private int _volume = 80;
    [ObservableProperty] private bool _hasAudio;
    [ObservableProperty] private QualityPreset _quality = QualityPreset.Auto;
    [ObservableProperty] private bool _isPowerConfirmOpen;
    [ObservableProperty] private string _powerConfirmText = "";
    private PowerAction _pendingPower;
    [ObservableProperty] private bool _isTunnelsOpen;
    [ObservableProperty] private string _tunnelLocalPort = "";
    [ObservableProperty] private string _tunnelRemoteHost = "localhost";
    [ObservableProperty] private string _tunnelRemotePort = "";
    [ObservableProperty] private string? _tunnelError;

    public SessionWindowViewModel(ViewerSession session, string title, ShellViewModel shell)
    {
        Session = session;
        _title = title;
        _shell = shell;
        // The window shows the saved view preferences; the fields are set directly so nothing is
        // sent or saved back before the session is running.
        _scaleToFit = shell.Settings.ScaleToFit;
        _showRemoteCursor = shell.Settings.ShowRemoteCursor;
        _isFullScreen = shell.Settings.StartSessionsFullScreen;
        _quality = shell.Settings.DefaultQuality;
        _volume = shell.Settings.AudioVolume;
        session.AudioVolume = _volume;
        // Connected at the handshake; the overlay stays until the first picture arrives.
        _isConnecting = true;
        if (session.Ready is { } ready)
        {
            ApplyLayout(ready.Monitors, ready.ActiveMonitor);
        }

        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _statsTimer.Tick += (_, _) => UpdateStatusLine();
        _statsTimer.Start();
        // The contact card keeps a recent picture even if the app is closed without ending the
        // session.
        _thumbnailTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _thumbnailTimer.Tick += (_, _) => SaveThumbnail();
        _thumbnailTimer.Start();

        // The session raises its events on its receive loop; bound state changes on the UI thread.
        session.FrameArrived += () =>
        {
            if (IsConnecting)
                Dispatcher.UIThread.Post(() => IsConnecting = false);
        };
        session.PermissionsChanged += _ => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(CanControl));
            OnPropertyChanged(nameof(CanTransferFiles));
            OnPropertyChanged(nameof(CanElevate));
            OnPropertyChanged(nameof(CanPower));
            OnPropertyChanged(nameof(CanTunnel));
        });
        session.MonitorsChanged += layout => Dispatcher.UIThread.Post(() => ApplyLayout(layout.Monitors, layout.ActiveMonitor));
        session.SystemStatsReceived += stats => Dispatcher.UIThread.Post(() =>
        {
            _remoteDiskBytesPerSecond = stats.DiskBytesPerSecond;
            RemoteLoad = stats.MemoryTotalBytes > 0
                ? $"CPU {stats.CpuPercent:0}%  ·  RAM {stats.MemoryUsedBytes * 100 / stats.MemoryTotalBytes}%"
                : $"CPU {stats.CpuPercent:0}%";
        });
        session.ChatReceived += message => Dispatcher.UIThread.Post(() =>
        {
            Chat.Add(new ChatEntry(message.Sender, message.Text,
                message.SentAtUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(message.SentAtUnixMs) : DateTimeOffset.UtcNow));
            IsChatOpen = true;
        });
        // Host banners (a permission prompt the viewer cannot see, for one) stay while the host
        // says its condition holds.
        session.NoticeReceived += notice => Dispatcher.UIThread.Post(() =>
            ElevationMessage = notice.Active ? notice.Message ?? string.Empty : string.Empty);
        // Only an answer that says the host is restarting drops the link on purpose; a refused
        // one, or "already elevated", leaves the link as it is.
        session.ElevationAnswered += result => Dispatcher.UIThread.Post(() => _elevating = result.Reconnecting);
        session.ClipboardFilesReceived += paths => Dispatcher.UIThread.Post(() =>
            ShowToast(Localizer.Format("ClipboardFilesReceived", paths.Count)));
        session.Ended += reason => Dispatcher.UIThread.Post(() => OnEnded(reason ?? string.Empty));

        if (shell.Settings.AutoRecordSessions)
        {
            _ = StartRecordingAsync();
        }
    }

    /// <summary>True once the handshake finished and until the session ends.</summary>
    public bool IsConnected => Session.Ready is not null && !IsEnded;

    /// <summary>True once the person at this desk asked to end the session, so its end needs no notice.</summary>
    public bool IsCancellationRequested { get; private set; }

    partial void OnIsEndedChanged(bool value) => OnPropertyChanged(nameof(IsConnected));

    private void ApplyLayout(IReadOnlyList<MonitorDescriptor> monitors, int active)
    {
        // Filling the list moves the selection; that is the host's news, not a request to send back.
        _applyingLayout = true;
        try
        {
            Monitors.Clear();
            foreach (var monitor in monitors)
                Monitors.Add(monitor);
            SelectedMonitor = Monitors.FirstOrDefault(monitor => monitor.Index == active) ?? Monitors.FirstOrDefault();
        }
        finally
        {
            _applyingLayout = false;
        }
    }

    private void OnEnded(string reason)
    {
        _statsTimer.Stop();
        IsConnecting = false;
        var target = AddressBookTarget;
        // An elevation restart drops the link on purpose: the host comes back elevated. An end the
        // user asked for while the answer was pending does not reconnect.
        if (_elevating && !IsCancellationRequested && !string.IsNullOrWhiteSpace(target))
        {
            ShowElevationWait("1");
            ElevationReconnectRequested?.Invoke(target);
        }
        // A link that was lost, rather than closed by either side, is joined again.
        else if (Session.EndKind == SessionEndKind.ConnectionLost && !IsCancellationRequested
                 && !string.IsNullOrWhiteSpace(target))
        {
            ShowDropWait("1");
            DropReconnectRequested?.Invoke(target);
        }

        var (endTitle, text) = SessionEndText.For(Session.EndKind, reason, Session.Ready?.HostName ?? Title);
        EndedTitle = endTitle;
        if (string.IsNullOrEmpty(EndedReason))
            EndedReason = text;
        StatusLine = Localizer.Format("SessionEnded", text);
        IsEnded = true;
        SessionEnded?.Invoke(reason);
    }

    /// <summary>Whether the session toolbar shows. See <see cref="ToolbarWanted"/> for why the two differ.</summary>
    public bool IsFloatingToolbarVisible => IsFullScreen && (ToolbarPinned || ToolbarWanted);

    public FileTransferViewModel Files => _shell.TransfersPage;

    partial void OnBlankRemoteScreenChanged(bool value) => ApplyPrivacy();

    partial void OnBlockRemoteInputChanged(bool value) => ApplyPrivacy();

    partial void OnLockOnDisconnectChanged(bool value) => ApplyPrivacy();

    partial void OnIsFullScreenChanged(bool value)
    {
        // Entering or leaving full screen marks the bar wanted, so it is showing before the
        // pointer has ever reached it.
        ToolbarWanted = true;
        // IsFloatingToolbarVisible is computed, so each of its inputs has to raise its change by
        // hand.
        OnPropertyChanged(nameof(IsFloatingToolbarVisible));
    }

    partial void OnToolbarPinnedChanged(bool value) => OnPropertyChanged(nameof(IsFloatingToolbarVisible));

    partial void OnToolbarWantedChanged(bool value) => OnPropertyChanged(nameof(IsFloatingToolbarVisible));

    partial void OnSelectedMonitorChanged(MonitorDescriptor? value)
    {
        // Selection changes are not sent while _applyingLayout is set, and a null selection is
        // never sent.
        if (_applyingLayout || value is null)
            return;
        _ = Session.SelectMonitorAsync(value.Index);
    }

    partial void OnVolumeChanged(int value)
    {
        // Applied to playback and written to settings on every change, so each step of a slider
        // saves once.
        Session.AudioVolume = value;
        _shell.Settings.AudioVolume = value;
        _shell.Settings.Save();
    }

    partial void OnQualityChanged(QualityPreset value) => _ = Session.SetQualityAsync(value, null);

    // region Display

    public ViewerSession Session { get; }

    public ObservableCollection<MonitorDescriptor> Monitors { get; } = [];
    public ObservableCollection<ChatEntry> Chat { get; } = [];
    public IReadOnlyList<QualityPreset> QualityPresets { get; } = System.Enum.GetValues<QualityPreset>();

    public event Action<string>? SessionEnded;

    /// <summary>
    /// A transfer rate in the most compact human form: KB, MB or GB per second. Small
    /// enough to share the toolbar with codec and latency figures.
    /// </summary>
    internal static string Rate(long bytesPerSecond) =>
        bytesPerSecond >= 1024L * 1024 * 1024
            ? $"{bytesPerSecond / (1024.0 * 1024 * 1024):0.##} GB/s"
            : bytesPerSecond >= 1024 * 1024
                ? $"{bytesPerSecond / (1024.0 * 1024):0.#} MB/s"
                : bytesPerSecond <= 0
                    ? "0 KB/s"
                    : $"{bytesPerSecond / 1024.0:0.#} KB/s";

    /// <summary>
    /// Show a message in the banner. Ends itself after a beat, so the next notice is seen
    /// rather than overwritten. One timer, restarted; a stack of them is noise.
    /// </summary>
    private void ShowToast(string message)
    {
        Toast = message;
        StatusLine = message;
        // One timer is created lazily and reused for every notice.
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        // Stopping before starting resets the countdown, so each new notice gets the full seven
        // seconds.
        _toastTimer.Stop();
        // Detaching before attaching keeps exactly one ClearToast handler, however many notices
        // are shown.
        _toastTimer.Tick -= ClearToast;
        _toastTimer.Tick += ClearToast;
        _toastTimer.Start();
    }

    private void ClearToast(object? sender, EventArgs e)
    {
        // Stopped here so a dismissed notice does not leave the timer ticking.
        _toastTimer?.Stop();
        Toast = null;
    }

    [RelayCommand]
    private void DismissToast() => ClearToast(null, EventArgs.Empty);

    /// <summary>
    /// Show the saved picture to the person who asked for it.
    /// </summary>
    /// <remarks>
    /// A path shown in a notice is text. Nobody copies it, nobody finds the folder, and
    /// the picture reads as lost. This opens the folder with the file selected, which is
    /// what a person means by "the screenshot I just took". Where the platform cannot do
    /// that, it opens the folder alone.
    /// </remarks>
    [RelayCommand]
    private void OpenScreenshotFolder()
    {
        var path = LastScreenshot;
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            // On Windows, explorer's /select switch with the quoted path opens the folder with the
            // file selected; quoting keeps paths with spaces whole. Elsewhere xdg-open gets the
            // directory, or the path itself when there is no parent.
            var select = OperatingSystem.IsWindows()
                ? "/select,\"" + path + "\""
                : Path.GetDirectoryName(path) ?? path;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open",
                Arguments = select,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                     or InvalidOperationException or IOException)
        {
            // The file is saved; only revealing it failed.
        }
    }

    private void UpdateStatusLine()
    {
        // The decoder learns whether the host sends audio after the window opens, so this
        // follows it on every tick rather than being set once.
        if (HasAudio != Session.IsAudioPlaying)
            HasAudio = Session.IsAudioPlaying;
        var stats = Session.Statistics;
        var received = stats.BytesReceived;
        var sent = stats.BytesSent;
        // This tick's rate is the difference from the previous reading. It is clamped at zero so
        // that a counter lower than the stored one shows nothing rather than a negative rate.
        long receivedRate = Math.Max(0, received - _lastReceivedBytes);
        long sentRate = Math.Max(0, sent - _lastSentBytes);
        // Stored only after both differences are taken, so the next tick measures from this
        // reading.
        _lastReceivedBytes = received;
        _lastSentBytes = sent;
        // Busy if either direction moved at all; the figure shows only while busy.
        IsNetworkBusy = receivedRate + sentRate > 0;
        NetworkRate = IsNetworkBusy ? $"↓ {Rate(receivedRate)}  ↑ {Rate(sentRate)}" : "—";
        // The remote machine's own disk activity, plus what unfinished transfers are moving.
        long outbound = CanTransferFiles
            ? (long)Session.Files.ActiveTransfers.Where(transfer => !transfer.IsComplete).Sum(transfer => transfer.BytesPerSecond)
            : 0;
        // Finds the largest unit at or below the value, capped at GB. For example, 1536 gives
        // floor(log1024 1536) = 1 and "1.5 KB", while 2 TB caps at unit 3 and reads "2048 GB".
        // Zero and negatives return "0 B" before Math.Log, which would otherwise give -∞ or NaN.
        static string Format(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB"];
            if (bytes <= 0)
                return "0 B";
            var unit = (int)Math.Min(Math.Floor(Math.Log(bytes, 1024)), units.Length - 1);
            return $"{bytes / Math.Pow(1024, unit):0.#} {units[unit]}";
        }
        // Adds the host's reported disk rate to the local transfer sum; neither is split out in
        // the label.
        var disk = _remoteDiskBytesPerSecond + outbound;
        IsDiskBusy = disk > 0;
        DiskRate = IsDiskBusy ? Rate(disk) : "—";
        var kind = Localizer.Get(stats.Transport switch
        {
            TransportMode.Direct => "TransportDirect",
            TransportMode.Turn => "TransportTurn",
            _ => "TransportRelay",
        });
        // Any codec other than H.264 is labelled JPEG.
        var codec = Session.Decoder.LastCodec == VideoCodec.H264 ? "H.264" : "JPEG";
        StatusLine = $"{kind} · {codec}  ·  {Localizer.Get("Latency")} {stats.RoundTripMs} ms" +
                     $"  ·  {stats.FramesPerSecond:0} fps" +
                     $"  ·  {Localizer.Get("Received")} {Format(stats.BytesReceived)}";
        // The label follows the elapsed time only while a recorder exists; stopping leaves the
        // last label set by StopRecordingAsync.
        if (_recorder is not null)
            RecordingLabel = $"⏺ {_recorder.Elapsed:hh\\:mm\\:ss}";
    }

    /// <summary>
    /// Re-apply the three blanking options to the host. Called as each one changes.
    /// </summary>
    private void ApplyPrivacy() =>
        _ = Session.SetPrivacyModeAsync(BlankRemoteScreen, BlockRemoteInput, LockOnDisconnect);

    /// <summary>
    /// Ask the controlled machine for a fresh picture.
    /// </summary>
    [RelayCommand]
    private Task RequestKeyFrameAsync() => Session.RequestKeyFrameAsync();

    // region Views

    [RelayCommand]
    private async Task SendChatAsync()
    {
        if (string.IsNullOrWhiteSpace(ChatDraft))
            return;
        // Whitespace-only drafts are never sent. The draft is cleared before the await, so a
        // repeated command finds it empty and sends nothing twice.
        var text = ChatDraft.Trim();
        ChatDraft = string.Empty;
        // Without an account the name this machine shows to others signs the message.
        var name = string.IsNullOrEmpty(_shell.AccountName) ? _shell.Settings.ResolveDisplayName() : _shell.AccountName;
        // The entry is listed before the send completes.
        Chat.Add(new ChatEntry(name, text, DateTimeOffset.UtcNow));
        await Session.SendChatAsync(name, text).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ToggleChat() => IsChatOpen = !IsChatOpen;

    [RelayCommand]
    private async Task ToggleFilesAsync()
    {
        // Closing never needs permission; only opening checks it.
        if (IsFilesOpen)
        {
            IsFilesOpen = false;
            return;
        }
        if (!CanTransferFiles)
        {
            StatusLine = Localizer.Get("PermFiles");
            return;
        }
        // The local listing is refreshed before the panel shows, so it never opens on a stale
        // list.
        await Files.RefreshLocalAsync().ConfigureAwait(true);
        IsFilesOpen = true;
    }

    /// <summary>
    /// Ask the controlled machine to restart its own capture **elevated**, then carry the
    /// session across that restart.
    /// </summary>
    /// <remarks>
    /// Done here rather than left to a notice in the banner nobody was looking at: a
    /// UAC-protected window is a blank picture and a swallowed click until this is
    /// answered, so the person watching has to be able to find the button without
    /// knowing the feature is called that.
    /// </remarks>
    [RelayCommand]
    private async Task RequestElevationAsync()
    {
        // Set before the request goes out; ShowElevationFailed clears it.
        _elevating = true;
        ElevationMessage = Localizer.Get("ElevationAsking");
        await Session.RequestElevationAsync("Uzak yönetim için yönetici yetkisi gerekiyor.");
    }

    [RelayCommand]
    private async Task ToggleRecordingAsync()
    {
        if (_recorder is not null)
        {
            await StopRecordingAsync();
            return;
        }

        await StartRecordingAsync();
    }

    private async Task StartRecordingAsync()
    {
        // The host's name, not the window title: a named contact may not carry the ID.
        if (_recorder is not null || Session.Ready is not { } ready)
            return;

        _recorder = SessionRecorder.Start(
            new RecordingInfo
            {
                SessionId = ready.SessionId,
                RemoteName = ready.HostName,
                RemotePlatform = ready.Platform,
                StartedAt = DateTimeOffset.UtcNow,
                Width = Session.Decoder.Width,
                Height = Session.Decoder.Height,
            },
            _shell.Settings.RecordingDirectory);

        // Subscribed only after _recorder is assigned, so the first packet already has somewhere
        // to go.
        Session.VideoPacketReceived += OnVideoPacketForRecording;
        IsRecording = true;
        RecordingLabel = "⏺ 00:00:00";

        // Recording that starts a few seconds behind the session does not play back, so
        // ask for a picture now rather than wait for the host to have something to change.
        try
        {
            await Session.RequestKeyFrameAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // The stream will start on the next frame instead; recording is still valid.
        }
    }

    private void OnVideoPacketForRecording(ReadOnlyMemory<byte> packet)
    {
        // The null check covers packets raised after StopRecordingAsync cleared the field. The
        // write is not awaited, so the event source is never held up.
        _ = _recorder?.WriteAsync(packet);
    }

    private async Task StopRecordingAsync()
    {
        // Copied to a local so the field can be cleared first. A second call finds null and
        // returns, which lets both DisconnectAsync and CleanupAsync call this.
        var recorder = _recorder;
        if (recorder is null)
            return;

        // Unsubscribing and clearing the field come before disposal, so no packet is written to a
        // recorder being disposed.
        Session.VideoPacketReceived -= OnVideoPacketForRecording;
        _recorder = null;
        IsRecording = false;

        await recorder.DisposeAsync().ConfigureAwait(true);
        // Info is still read after disposal; the path was fixed at Start.
        RecordingLabel = "Kaydedildi: " + System.IO.Path.GetFileName(recorder.Info.FilePath);
    }

    // endregion

    // region Remote management

    public bool CanControl => Session.Permissions.ControlInput;

    public bool CanTransferFiles => Session.Permissions.TransferFiles;

    public bool CanElevate => Session.Permissions.AllowElevation;

    /// <summary>
    /// Whether this person may perform power actions on the remote machine.
    /// </summary>
    public bool CanPower => Session.Permissions.AllowPowerActions;

    public bool CanTunnel => Session.Permissions.AllowTcpTunnels;

    /// <summary>
    /// Restart, shut down, sign out and lock.
    /// </summary>
    /// <remarks>
    /// **Those three are confirmed, and lock is not.** Restart, shut down and sign out
    /// each end a session, and none of them is something a mis-click should be able to
    /// do. The second click is cheap against the alternative.
    ///
    /// **Sending is not succeeding.** The notice says what was sent; the host's answer
    /// or the session ending says the rest.
    /// </remarks>
    [RelayCommand]
    private void AskRestart() => AskPower(PowerAction.Restart, "ConfirmRestart");

    [RelayCommand]
    private void AskShutDown() => AskPower(PowerAction.ShutDown, "ConfirmShutDown");

    [RelayCommand]
    private void AskSignOut() => AskPower(PowerAction.SignOut, "ConfirmSignOut");

    [RelayCommand]
    private async Task LockRemoteAsync()
    {
        await SendPowerAsync(PowerAction.Lock).ConfigureAwait(true);
    }

    private void AskPower(PowerAction action, string questionKey)
    {
        // Only the most recent request is kept; confirming sends whichever action was asked last.
        _pendingPower = action;
        PowerConfirmText = Localizer.Format(questionKey, Title);
        IsPowerConfirmOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmPowerAsync()
    {
        // Closed before sending, so a slow send cannot be confirmed a second time from the same
        // dialog.
        IsPowerConfirmOpen = false;
        await SendPowerAsync(_pendingPower).ConfigureAwait(true);
    }

    [RelayCommand]
    private void CancelPower() => IsPowerConfirmOpen = false;

    private async Task SendPowerAsync(PowerAction action)
    {
        ShowToast(Localizer.Get("PowerSending"));
        await Session.SendPowerActionAsync(action).ConfigureAwait(true);
    }

    /// <summary>
    /// Ask the host to switch sides with this viewer.
    /// </summary>
    [RelayCommand]
    private async Task SwitchSidesAsync()
    {
        ShowToast(Localizer.Get("SwitchSidesAsked"));
        await Session.SendSwitchSidesAsync(_shell.NumericId, _shell.Settings.ResolveDisplayName());
    }

    // endregion

    // region Network tunnels

    /// <summary>Tunnels currently open in this session.</summary>
    public ObservableCollection<TunnelRow> Tunnels { get; } = [];

    [RelayCommand]
    private void ToggleTunnels()
    {
        if (!CanTunnel)
        {
            ShowToast(Localizer.Get("TunnelNotAllowed"));
            return;
        }
        IsTunnelsOpen = !IsTunnelsOpen;
        RefreshTunnels();
    }

    [RelayCommand]
    private void AddTunnel()
    {
        TunnelError = null;
        // Both ports must parse and lie in 1..65535, so "0", "70000" or an empty field is refused.
        // A blank host is refused too.
        if (!int.TryParse(TunnelLocalPort, out var local) || local is < 1 or > 65535
            || !int.TryParse(TunnelRemotePort, out var remote) || remote is < 1 or > 65535
            || string.IsNullOrWhiteSpace(TunnelRemoteHost))
        {
            TunnelError = Localizer.Get("TunnelBadPort");
            return;
        }

        var tunnels = Session.Tunnels;
        // With no tunnel manager in this session, nothing is opened and no error is shown.
        if (tunnels is null)
            return;
        // Open returns error text, or null on success, which also clears any earlier error.
        TunnelError = tunnels.Open(new TunnelDefinition(local, TunnelRemoteHost.Trim(), remote));
        RefreshTunnels();
    }

    [RelayCommand]
    private void CloseTunnel(TunnelRow row)
    {
        // Guards against a command parameter that is not a row.
        if (row is null)
            return;
        Session.Tunnels?.Close(row.LocalPort);
        RefreshTunnels();
    }

    private void RefreshTunnels()
    {
        // The list is rebuilt from the manager each time rather than patched.
        Tunnels.Clear();
        foreach (var status in Session.Tunnels?.Tunnels ?? [])
            Tunnels.Add(new TunnelRow(status));
    }
    // endregion

    // region Disconnect

    /// <summary>
    /// Close this window and join the same target again.
    /// </summary>
    [RelayCommand]
    private void Retry()
    {
        // Read before closing.
        var target = AddressBookTarget;
        CloseRequested?.Invoke();
        // With no target, retry only closes the window.
        if (!string.IsNullOrWhiteSpace(target))
            RetryRequested?.Invoke(target);
    }

    [RelayCommand]
    private void Acknowledge() => CloseRequested?.Invoke();

    public event Action? CloseRequested;

    /// <summary>
    /// Raised with the target to join again.
    /// </summary>
    public event Action<string>? RetryRequested;

    public event Action<string>? ElevationReconnectRequested;

    public event Action<string>? DropReconnectRequested;

    public void ShowElevationWait(string attempt)
    {
        EndedReason = Localizer.Format("ElevationReconnecting", attempt);
    }

    public void ShowDropWait(string attempt)
    {
        EndedReason = Localizer.Format("ReconnectingAttempt", attempt);
    }

    public void ShowDropFailed(string reason)
    {
        // Falls back to the window title when no handshake ever named the host.
        var (title, text) = SessionEndText.For(Session.EndKind, reason, Session.Ready?.HostName ?? Title);
        EndedTitle = title;
        EndedReason = text;
        StatusLine = Localizer.Format("SessionEnded", text);
    }

    public void ShowElevationFailed()
    {
        _elevating = false;
        EndedTitle = Localizer.Get("ElevationReconnectFailed");
        EndedReason = Localizer.Get("ElevationReconnectFailed");
        StatusLine = EndedReason;
    }

    public void CloseAfterElevation() => CloseRequested?.Invoke();

    /// <summary>
    /// Lower the frame rate while the window is in the background, and restore it when
    /// it comes back. Only a change of state is sent.
    /// </summary>
    public async Task SetBackgroundAsync(bool background)
    {
        // Repeated calls with the same state send nothing.
        if (_isBackground == background)
            return;
        _isBackground = background;
        try
        {
            // The chosen preset is kept; the second argument is 4 in the background and null on
            // return.
            await Session.SetQualityAsync(Quality, background ? 4 : null);
        }
        catch (Exception)
        {
            // The picture returns to full rate at the next switch.
        }
    }

    // endregion

    /// <summary>Send Ctrl + Alt + Del to the controlled machine.</summary>
    [RelayCommand]
    private async Task SendSecureAttentionAsync()
    {
        ShowToast(Localizer.Get("SecureAttentionSending"));
        await Session.SendSecureAttentionAsync();
    }

    /// <summary>
    /// Save the picture on screen as a PNG.
    /// </summary>
    /// <remarks>
    /// Only ever the displayed bitmap. Read synchronously: the decoder's surface is
    /// replaced between frames, and encoding outside the read would use a bitmap the
    /// decoder has already released.
    /// </remarks>
    [RelayCommand]
    private Task ScreenshotAsync()
    {
        var decoder = Session.Decoder;
        // Checked before any folder is created, so with no decoded frame nothing touches the disk.
        if (decoder.Width <= 0 || decoder.Height <= 0)
        {
            StatusLine = Localizer.Get("ScreenshotNoFrame");
            return Task.CompletedTask;
        }

        // Folders are tried in turn, so a capture that is asked for still lands somewhere
        // when one of them cannot be written to. PNG is lossless, so this is the remote
        // screen's own picture rather than a reconstruction of it.
        string? saved = null;
        string? lastFailure = null;
        // The first folder that takes the file wins; later ones are tried only after a failure.
        foreach (var folder in ScreenshotFolders())
        {
            try
            {
                Directory.CreateDirectory(folder);
                var candidate = Path.Combine(
                    folder,
                    $"{Sanitise(Title)}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.png");
                // Encoding and writing happen inside Read, while the surface is still the
                // decoder's current one.
                var written = decoder.Read(surface =>
                {
                    if (surface is null)
                        return false;
                    using var image = SkiaSharp.SKImage.FromBitmap(surface);
                    using var data = image?.Encode(SkiaSharp.SKEncodedImageFormat.Png, 92);
                    if (data is null)
                        return false;
                    using var file = File.Create(candidate);
                    data.SaveTo(file);
                    return true;
                });
                // No surface or a failed encode moves on to the next folder without setting
                // lastFailure. With no exception at all, the notice is "no frame".
                if (!written)
                    continue;
                saved = candidate;
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or NotSupportedException or ArgumentException)
            {
                lastFailure = ex.Message;
            }
        }
        if (saved is not null)
        {
            LastScreenshot = saved;
            ShowToast(Localizer.Format("ScreenshotSaved", saved));
        }
        else
        {
            ShowToast(lastFailure is null
                ? Localizer.Get("ScreenshotNoFrame")
                : Localizer.Format("ScreenshotFailed", lastFailure));
        }
        return Task.CompletedTask;
    }

    /// <summary>Where a capture may be written, in the order they are tried.</summary>
    /// <remarks>
    /// Pictures first, then the desktop, then the temporary folder.
    /// </remarks>
    private static IEnumerable<string> ScreenshotFolders()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "EvnoNo");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify), "EvnoNo");
        yield return Path.Combine(Path.GetTempPath(), "EvnoNo", "screenshots");
    }

    private static string Sanitise(string name)
    {
        // Every character the platform forbids in a file name becomes '-', so any title can be
        // used in the file name.
        foreach (var ch in Path.GetInvalidFileNameChars())
            name = name.Replace(ch, '-');
        return name.Trim();
    }

    /// <summary>
    /// Send the local clipboard as plain text: an explicit, one-shot paste, never polled.
    /// </summary>
    [RelayCommand]
    private async Task PasteClipboardAsync()
    {
        if (!Session.IsClipboardShared)
        {
            StatusLine = Localizer.Get("ClipboardNotShared");
            return;
        }
        var text = await _shell.ReadClipboardAsync();
        // Empty clipboard text is never sent.
        if (string.IsNullOrEmpty(text))
        {
            StatusLine = Localizer.Get("ClipboardEmpty");
            return;
        }
        await Session.SendClipboardAsync(text);
        StatusLine = Localizer.Get("ClipboardSent");
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        IsCancellationRequested = true;
        StatusLine = Localizer.Get("Disconnecting");
        // The recording is closed before the session ends, so the file is complete before the
        // window goes.
        await StopRecordingAsync();
        await Session.EndAsync("Closed by the viewer.");
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Set to whatever string was connected to, before opening.
    /// </summary>
    /// <remarks>
    /// Not the session ID and not a decoded endpoint: only what was **connected
    /// to** is part of this view. A **contact** name is the clearest case: there is
    /// no session ID, so without this there would be nothing to retry and nothing
    /// to reconnect to after a drop.
    /// </remarks>
    public string? AddressBookTarget { get; set; }

    public async ValueTask CleanupAsync()
    {
        IsCancellationRequested = true;
        // The timers stop first, so no tick reaches a session that is being disposed.
        _statsTimer.Stop();
        _thumbnailTimer.Stop();
        // One last frame, for the contact's card.
        SaveThumbnail();
        await StopRecordingAsync().ConfigureAwait(false);
        // A tab closed while its session runs ends it as Disconnect does, so the host hears an
        // end rather than a lost link.
        if (Session.EndKind is SessionEndKind.Unknown)
            await Session.EndAsync("Closed by the viewer.").ConfigureAwait(false);
        await Session.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Keep one picture per contact. A session that never showed a frame records nothing.</summary>
    private void SaveThumbnail()
    {
        // Without a target there is no contact to key the picture by.
        if (string.IsNullOrEmpty(AddressBookTarget))
            return;
        var file = ThumbnailStore.Capture(Session.Decoder, AddressBookTarget);
        if (file is null)
            return;
        var entry = _shell.AddressBook.Find(AddressBookTarget);
        // Saved only when the file actually changed, and only for a target found in the address
        // book.
        if (entry is not null && entry.ThumbnailFile != file)
        {
            entry.ThumbnailFile = file;
            _shell.AddressBook.Save();
        }
    }
}
