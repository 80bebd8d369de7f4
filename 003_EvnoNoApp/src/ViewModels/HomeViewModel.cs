using System.Collections.ObjectModel;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Transport;
using EvnoNo.App.Localization;
using EvnoNo.App.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvnoNo.App.ViewModels;

/// <summary>The Home, "Your machines" view: how to get to other machines, and this one's own ID and session password.</summary>
public sealed partial class HomeViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;
    private CancellationTokenSource? _connecting;

    public HomeViewModel(ShellViewModel shell)
    {
        _shell = shell;
    }

    /// <summary>The shell, for the page's identity card, session cards and banners.</summary>
    public ShellViewModel Shell => _shell;

    /// <summary>Re-reads this machine's ID and fingerprint from the agent once it has registered.</summary>
    public void RefreshIdentity()
    {
        _shell.NumericId = _shell.Agent.NumericId;
        _shell.Fingerprint = _shell.Agent.Identity.Fingerprint;
    }

    /// <summary>The quick-connect box: type another machine's ID and connect.</summary>
    [ObservableProperty] private string _targetId = string.Empty;

    /// <summary>The password typed for the target machine, if any.</summary>
    [ObservableProperty] private string _connectPassword = string.Empty;

    /// <summary>Save the typed password for the target once the connection succeeds.</summary>
    [ObservableProperty] private bool _rememberPassword;

    /// <summary>True while a connection is being set up.</summary>
    [ObservableProperty] private bool _isConnecting;

    /// <summary>Raised when a connection succeeded: the shell opens the session window with it.</summary>
    public event Action<ViewerSession, string>? SessionOpened;

    [ObservableProperty] private string? _error;

    /// <summary>Plain-English progress while a connection is being set up, so the app does not appear to freeze.</summary>
    [ObservableProperty] private string _progressMessage = string.Empty;

    public ObservableCollection<RemoteMachineViewModel> Favourites { get; } = [];
    public ObservableCollection<RemoteMachineViewModel> Recent { get; } = [];
    public ObservableCollection<RemoteMachineViewModel> Devices { get; } = [];
    public ObservableCollection<RemoteMachineViewModel> LocalNetwork { get; } = [];

    /// <summary>The filter box above the address-book tabs.</summary>
    [ObservableProperty] private string _searchText = string.Empty;

    public async Task RefreshAsync()
    {
        RebuildAddressBookLists();
        await RefreshDevicesAsync().ConfigureAwait(true);
        RefreshLocalNetwork();
    }

    private void RebuildAddressBookLists()
    {
        Favourites.Clear();
        Recent.Clear();
        foreach (var saved in _shell.AddressBook.Favourites)
            Favourites.Add(ToViewModel(saved, "book"));
        foreach (var saved in _shell.AddressBook.Recent)
            Recent.Add(ToViewModel(saved, "book"));
    }

    /// <summary>
    /// An explicit thumbnail file is taken relative to the address book's thumbnail folder;
    /// otherwise one is looked up by target.
    /// </summary>
    private RemoteMachineViewModel ToViewModel(AddressBookEntry entry, string source) => new()
    {
        Source = source, DisplayName = entry.DisplayName, Target = entry.Target,
        Subtitle = entry.Platform ?? entry.Target, IsFavourite = entry.IsFavourite,
        MacAddress = entry.MacAddress,
        ThumbnailPath = entry.ThumbnailFile is null
            ? ThumbnailStore.ResolveForTarget(entry.Target)
            : Path.Combine(AddressBook.ThumbnailDirectory, entry.ThumbnailFile),
    };

    private async Task RefreshDevicesAsync()
    {
        // Signed out, the account list is emptied rather than kept stale.
        if (!_shell.IsSignedIn) { Devices.Clear(); return; }
        try
        {
            var all = await _shell.Agent.Api.GetDevicesAsync(null, CancellationToken.None).ConfigureAwait(true);
            // The list is cleared only after the fetch returns, so a failed fetch leaves the
            // previous rows in place.
            Devices.Clear();
            foreach (var device in all)
            {
                // This machine's own registration is left out of the list.
                if (device.Id == _shell.Agent.Device?.Id) continue;
                Devices.Add(new RemoteMachineViewModel
                {
                    Source = "server", DisplayName = device.Alias ?? device.MachineName,
                    Target = device.NumericId, Subtitle = $"{device.Platform} · {device.NumericId}",
                    IsOnline = device.IsOnline,
                    IsFavourite = _shell.AddressBook.Find(device.NumericId)?.IsFavourite ?? false,
                    ThumbnailPath = ThumbnailStore.ResolveForTarget(device.NumericId),
                });
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            // The account list is a convenience; without it the free-form fields still work.
        }
    }

    /// <summary>Rebuilds the list of other EvnoNo clients seen on the LAN.</summary>
    public void RefreshLocalNetwork()
    {
        LocalNetwork.Clear();
        foreach (var peer in _shell.Discovery.Peers)
        {
            // This machine's own ID is left out.
            if (peer.NumericId == _shell.NumericId) continue;
            // Peers sharing this machine's fingerprint are left out.
            if (string.Equals(peer.Fingerprint, _shell.Fingerprint, StringComparison.OrdinalIgnoreCase))
                continue;
            LocalNetwork.Add(new RemoteMachineViewModel
            {
                Source = "local", DisplayName = peer.MachineName, Target = peer.NumericId,
                Subtitle = $"{peer.Address} · {peer.Fingerprint}", IsOnline = true,
                IsFavourite = _shell.AddressBook.Find(peer.NumericId)?.IsFavourite ?? false,
                ThumbnailPath = ThumbnailStore.ResolveForTarget(peer.NumericId),
            });
        }
    }

    /// <summary>True when the target in the quick-connect box has a saved password.</summary>
    public bool HasSavedPasswordForTarget =>
        !string.IsNullOrWhiteSpace(TargetId) && _shell.AddressBook.Find(TargetId)?.HasSavedPassword == true;

    /// <summary>
    /// HasSavedPasswordForTarget is computed, so bindings have to be told whenever the ID it
    /// depends on changes.
    /// </summary>
    partial void OnTargetIdChanged(string value) => OnPropertyChanged(nameof(HasSavedPasswordForTarget));

    /// <summary>Forget the saved password for the typed target.</summary>
    [RelayCommand]
    private void ForgetSavedPassword()
    {
        if (string.IsNullOrWhiteSpace(TargetId)) return;
        _shell.AddressBook.SetSavedPassword(TargetId, null);
        RememberPassword = false;
        // The saved password changed while TargetId did not, so the change notification is raised
        // by hand.
        OnPropertyChanged(nameof(HasSavedPasswordForTarget));
        RebuildAddressBookLists();
    }

    [RelayCommand]
    private Task ConnectToTypedAsync() => ConnectAsync(TargetId);

    [RelayCommand]
    private void CancelConnect()
    {
        // This only signals cancellation; ConnectAsync itself clears its busy state when it
        // unwinds.
        _connecting?.Cancel();
        ProgressMessage = string.Empty;
    }

    /// <summary>Connect to a machine and open its session.</summary>
    public Task ReconnectAsync(string target) => ConnectAsync(target);

    /// <summary>
    /// Quietly connects to the machine the app has just elevated itself into, retrying while its
    /// new instance finishes starting up. Returns whether it got there in the time given, so the
    /// caller can say plainly that it did not. Never opens a window when it does not.
    /// </summary>
    public async Task<bool> ReconnectAfterElevationAsync(
        string target, Action<string>? progress = null,
        TimeSpan window = default, TimeSpan firstDelay = default)
    {
        // The deadline is fixed before the first delay, so that delay counts against the window.
        // With the defaults (2 minutes, a 2 s first delay, 3 s between tries) and attempts that
        // fail at once, tries start at about 2, 5, 8 … 119 s, so about 40 in all. An attempt
        // started just before the deadline can still run for up to its own 20 s.
        var deadline = DateTime.UtcNow + (window == default ? TimeSpan.FromMinutes(2) : window);
        var attempt = 0;
        await Task.Delay(firstDelay == default ? TimeSpan.FromSeconds(2) : firstDelay).ConfigureAwait(true);
        while (DateTime.UtcNow < deadline)
        {
            attempt++;
            // The progress callback receives just the attempt number, as text in the current
            // culture.
            progress?.Invoke(attempt.ToString(System.Globalization.CultureInfo.CurrentCulture));
            if (await TryConnectOnceAsync(target).ConfigureAwait(true)) return true;
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(true);
        }
        return false;
    }

    /// <summary>One attempt, with no progress reporting and no retry: a readiness check, nothing more.</summary>
    private async Task<bool> TryConnectOnceAsync(string target)
    {
        try
        {
            using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // No password and no progress reporter: this only checks that the elevated instance
            // answers.
            var viewer = await _shell.Agent.ConnectToAsync(target.Trim(), null, null, attempt.Token).ConfigureAwait(true);
            var name = viewer.Ready?.HostName ?? target;
            // Touch records the connection and returns the entry. Its Target is what is kept as
            // the last connected target.
            var entry = _shell.AddressBook.Touch(target, name, viewer.Ready?.Platform);
            RebuildAddressBookLists();
            LastConnectedTarget = entry.Target;
            SessionOpened?.Invoke(viewer, name);
            return true;
        }
        catch (Exception)
        {
            // Expected right after an elevation restart; the caller decides what to tell the user.
            return false;
        }
    }

    [RelayCommand]
    private Task ConnectToMachineAsync(RemoteMachineViewModel machine)
        => ConnectAsync(machine.Target, machine.MacAddress);

    [RelayCommand]
    private void ToggleFavourite(RemoteMachineViewModel machine)
    {
        // Favouriting a machine from the account or LAN list creates an address-book entry for it
        // if none exists yet.
        var saved = _shell.AddressBook.Find(machine.Target)
            ?? _shell.AddressBook.Add(new AddressBookEntry { Target = machine.Target, MachineName = machine.DisplayName });
        saved.IsFavourite = !saved.IsFavourite;
        _shell.AddressBook.Save();
        // The same machine can appear on several tabs at once, each row its own copy;
        // the new state is applied to every one of them.
        foreach (var row in Favourites.Concat(Recent).Concat(Devices).Concat(LocalNetwork))
            if (row.Target == machine.Target)
                row.IsFavourite = saved.IsFavourite;
        // The row passed in may not belong to any of the lists, so it is updated directly as well.
        machine.IsFavourite = saved.IsFavourite;
        // Rebuilt so that the Favourites tab gains or loses the machine.
        RebuildAddressBookLists();
    }

    /// <summary>Sends a wake-up packet to the machine; this needs its MAC address.</summary>
    [RelayCommand]
    private async Task WakeAsync(RemoteMachineViewModel machine)
    {
        // Without a MAC address nothing is sent and an error is shown instead.
        if (machine.MacAddress is null)
        {
            Error = "No MAC address is stored for that machine, so it cannot be woken.";
            return;
        }
        var saved = _shell.AddressBook.Find(machine.Target);
        var sent = await WakeOnLan.SendAsync(machine.MacAddress, saved?.WakeOnLanBroadcast).ConfigureAwait(true);
        ProgressMessage = sent
            ? "Wake-up packet sent. Give the machine a moment to come up."
            : "Could not send the wake-up packet.";
    }

    private async Task ConnectAsync(string target, string? macAddress = null)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        // Any failure, cancellation included, ends up as the error text, and the finally block
        // resets the busy state.
        Error = null;
        IsConnecting = true;
        // Starting a connection cancels any one still in progress, so only the latest target is
        // dialled.
        _connecting?.Cancel();
        _connecting?.Dispose();
        _connecting = new CancellationTokenSource();
        var ct = _connecting.Token;
        try
        {
            // Wake the machine before dialling when the settings ask for it.
            if (macAddress is not null && _shell.Settings.WakeBeforeConnecting)
            {
                var saved = _shell.AddressBook.Find(target);
                // The wake result is ignored here: the connection goes ahead whether or not the
                // packet went out.
                await WakeOnLan.SendAsync(macAddress, saved?.WakeOnLanBroadcast).ConfigureAwait(true);
            }

            // Progress made here posts each report to the UI thread itself, in order with the
            // awaits below, so a report never lands after the message was cleared.
            var progress = new Progress<ConnectProgress>(p => ProgressMessage = p.Message);
            // A typed password always wins over a saved one. Blank or whitespace-only input counts
            // as none, and only then is the saved password unprotected with the agent identity.
            var typed = string.IsNullOrWhiteSpace(ConnectPassword) ? null : ConnectPassword;
            var password = typed ?? LocalSecret.Unprotect(
                _shell.Agent.Identity,
                _shell.AddressBook.Find(target)?.SavedPassword);
            var viewer = await _shell.Agent.ConnectToAsync(target.Trim(), password, progress, ct).ConfigureAwait(true);

            var name = viewer.Ready?.HostName ?? target;
            var entry = _shell.AddressBook.Touch(target, name, viewer.Ready?.Platform);
            // Only a password typed for this attempt is stored, and only after the connection
            // succeeded. The tick is then cleared so that a later connect does not save again
            // unless asked.
            if (RememberPassword && typed is not null)
            {
                _shell.AddressBook.SetSavedPassword(entry.Target, LocalSecret.Protect(_shell.Agent.Identity, typed));
                RememberPassword = false;
            }
            // A password typed at the prompt is saved now that it got in.
            _shell.SavePasswordUsed(viewer);
            OnPropertyChanged(nameof(HasSavedPasswordForTarget));
            RebuildAddressBookLists();
            // The typed password is cleared only on success; after a failure it stays in the box
            // for another try.
            ConnectPassword = string.Empty;
            LastConnectedTarget = entry.Target;

            SessionOpened?.Invoke(viewer, name);
            ProgressMessage = string.Empty;
        }
        // Cancelled by the user: the progress is cleared and nothing is reported as an error. A
        // connect that a newer one cancelled leaves the newer one's progress alone.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { if (_connecting?.Token == ct) ProgressMessage = string.Empty; }
        catch (Exception ex) { Error = ex.Message; ProgressMessage = string.Empty; }
        finally
        {
            // A newer connect that cancelled this one owns the source and the busy state now.
            if (_connecting?.Token == ct)
            {
                _connecting.Dispose();
                _connecting = null;
                IsConnecting = false;
            }
        }
    }

    /// <summary>Put the current session password on the clipboard.</summary>
    [RelayCommand]
    private void CopySessionPassword()
    {
        var password = _shell.SessionPassword;
        // With a null or empty password nothing is copied and the status stays unchanged.
        if (password is not { Length: > 0 }) return;
        CopyRequested?.Invoke(password);
        InviteStatus = Localizer.Get("PasswordCopied");
    }

    /// <summary>Put this machine's own numeric ID on the clipboard.</summary>
    [RelayCommand]
    private void CopyOwnId()
    {
        CopyRequested?.Invoke(_shell.NumericId);
        InviteStatus = Localizer.Get("Copied");
    }

    /// <summary>Copies this machine's numeric ID along with its current session password, if there is one.</summary>
    [RelayCommand]
    private void InviteToThisMachine()
    {
        var text = Localizer.Format("InviteSessionTemplate", _shell.NumericId);
        // The password line is added only while there is a session password.
        if (!string.IsNullOrEmpty(_shell.SessionPassword))
            text += Environment.NewLine + Localizer.Format("InviteSessionPassword", _shell.SessionPassword);
        CopyRequested?.Invoke(text);
        InviteStatus = Localizer.Get("InviteSessionCopied");
    }

    /// <summary>Move to the Invitations page.</summary>
    [RelayCommand]
    private void InviteToAccount() => _shell.Navigate(ShellPage.Invitations);

    /// <summary>Runs the shell's install command.</summary>
    public Action ShowInstallRequested => () => _shell.ShowInstallCommand.Execute(null);

    /// <summary>Raised by the view when a copy is performed, because the clipboard is a view concern.</summary>
    public event Action<string>? CopyRequested;

    /// <summary>The target of the last successful connection.</summary>
    public string? LastConnectedTarget { get; private set; }

    [ObservableProperty] private string? _inviteStatus;
}
