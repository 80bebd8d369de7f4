using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Transport;
using EvnoNo.App.Localization;
using EvnoNo.App.Services;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Rendezvous;
using EvnoNo.Protocol.Security;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Owns the root window, the agent, and the transition between the sign-in screen and the
/// working shell. Pages keep their own view models, so switching between them never restarts
/// discovery, updates the identity card or resets half-typed input.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase
{
    private readonly LanDiscovery _discovery = new();

    /// <summary>The target whose prompted password is to be saved once it got in; null for none.</summary>
    private string? _rememberPasswordFor;

    /// <summary>
    /// Not readonly: ShutdownAsync replaces this source after disposing it.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private bool _isAnonymous;
    [ObservableProperty] private bool _isBusy;

    // Shown only after the sign-in flow has been dismissed. Keeping it out of IsSignedIn/IsAnonymous
    // keeps the main app available when a saved account or wider connection cannot be restored.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStartupError))]
    private string? _startupError;

    [ObservableProperty] private string? _blockedReason;

    /// <summary>
    /// Both inputs carry NotifyPropertyChangedFor, so this updates whenever either one changes.
    /// </summary>
    public bool ShowStartupError => !IsSignInOpen && !string.IsNullOrWhiteSpace(StartupError);
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private ShellPage _currentPage;

    [ObservableProperty] private string _numericId = string.Empty;
    [ObservableProperty] private string _fingerprint = string.Empty;
    [ObservableProperty] private string _accountName = string.Empty;
    [ObservableProperty] private string _accountEmail = string.Empty;
    // Refreshed independently of IsSignedIn: sign-in can still succeed when the avatar fetch fails.
    public bool HasAccountAvatar => AccountAvatar is not null;

    public async Task RefreshAccountAvatarAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // ConfigureAwait(true) resumes on the calling context, so AccountAvatar is assigned
            // there when the call comes from the UI thread.
            using var response = await http.GetAsync(Agent.Api.BuildUrl("/v1/auth/account/avatar")).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                AccountAvatar = null;
                return;
            }

            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(true);
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer).ConfigureAwait(true);
            // After the copy the buffer is positioned at its end. Without rewinding, the decoder
            // would read no data.
            buffer.Position = 0;
            // The image is decoded straight to 128 px wide, so the kept bitmap stays small
            // whatever size the server returns.
            AccountAvatar = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(buffer, 128);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or IOException)
        {
            AccountAvatar = null;
        }
    }

    /// <summary>
    /// HasAccountAvatar is computed, so it needs this explicit notification whenever the bitmap
    /// changes.
    /// </summary>
    partial void OnAccountAvatarChanged(Avalonia.Media.Imaging.Bitmap? value) => OnPropertyChanged(nameof(HasAccountAvatar));

    public ObservableCollection<ActiveSessionViewModel> ActiveSessions { get; } = [];

    /// <summary>True when running a copy that is not installed but could be.</summary>
    public bool IsPortable { get; } = !InstallationService.Describe().IsInstalled
                                      && InstallationService.Describe().CanInstall;

    public ObservableCollection<IncomingSessionViewModel> IncomingSessions { get; } = [];

    public ObservableCollection<OutgoingSessionViewModel> OutgoingSessions { get; } = [];

    public ShellViewModel()
    {
        Deployment = DeploymentConfig.Load();
        Settings = AgentSettings.Load();

        // A zero-touch package points the agent at its company's server. The box stays usable
        // when the rollout forbids it, and an empty URL never replaces a configured one.
        if (!Deployment.AllowServerChange || string.IsNullOrWhiteSpace(Settings.ServerUrl))
        {
            // The deployment URL wins when changes are forbidden, or when nothing is configured.
            Settings.ServerUrl = Deployment.ServerUrl;
        }

        AddressBook = EvnoNo.App.Models.AddressBook.Load();

        // Before the first view binds a string, so every page starts in the saved language.
        Localizer.Instance.Current = string.IsNullOrWhiteSpace(Settings.Language)
            ? Localizer.FromSystem()
            : Localizer.Resolve(Settings.Language);

        Agent = new EvnoNo.Agent.Session.EvnoNoAgent(Settings);
        // Post runs each agent callback on the UI thread, where bound properties must be changed.
        Agent.StatusChanged += message => Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusMessage = message);
        Agent.OnlineStateChanged += online => Avalonia.Threading.Dispatcher.UIThread.Post(() => IsOnline = online);
        Agent.PolicyChanged += policy => Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPolicyApplied(policy));
        Agent.ConsentPrompt = PromptForConsentAsync;
        Agent.PasswordPrompt = PromptForPasswordAsync;
        // While not connected, a nudge starts the retry loop at once rather than waiting.
        Connectivity = new Connectivity(() =>
        {
            if (!IsBusy && !IsSignedIn && !IsAnonymous) StartRetrying();
        });
        // Post cannot await, so the invitation task is discarded. Its prompt and connect run on
        // the UI thread.
        Agent.SessionInvited += invitation => Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = HandleInvitationAsync(invitation));
        Agent.AccessBlocked += reason => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            BlockedReason = reason;
        });
        Localizer.Instance.LanguageChanged += _ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // IsOnline and StatusMessage hold exactly this function's translated output. Recompute,
            // or the status line keeps the previous language until the next online/error transition.
            OnPropertyChanged(nameof(IsOnline));
            OnPropertyChanged(nameof(StatusMessage));
        });
        Agent.AnnouncementReceived += announcement => Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowAnnouncement(announcement));
        Agent.AnnouncementWithdrawn += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => Announcement = null);
        // The server has just put a release on our channel. Check now, and only once:
        // the six-hourly timer covers a missed push, and a mirror fleet must not all fetch at once.
        Agent.ReleasePublished += (channel, version) =>
        {
            // Pushes for other channels are ignored; the channel name is compared
            // case-insensitively.
            if (!Settings.CheckForUpdates
                || !string.Equals(channel, Settings.UpdateChannel, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // Random.Next excludes its upper bound, so each client waits between 5 and 119
                    // whole seconds. This spreads the fetches of many agents that received the
                    // same push.
                    await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(5, 120)), _lifetime.Token)
                        .ConfigureAwait(false);
                    // CheckForUpdateAsync assigns the bound Update property, so it is invoked on
                    // the UI thread rather than on the pool thread that ran the delay.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(CheckForUpdateAsync);
                }
                catch (OperationCanceledException)
                {
                }
            });
        };

        // Start the periodic update-check timer right after all event handlers are subscribed.
        _ = CheckForUpdatesPeriodicallyAsync();

        NumericId = Agent.NumericId;
        Fingerprint = Agent.Identity.Fingerprint;

        Home = new HomeViewModel(this);
        SignIn = new SignInViewModel(this);
        // A completed sign-in closes the overlay. Readiness itself is handled through
        // OnSignedInAsync.
        SignIn.SignedIn += () => IsSignInOpen = false;
        SettingsPage = new SettingsViewModel(this);
        DevicesPage = new DevicesViewModel(this);
        HistoryPage = new HistoryViewModel(this);
        RecordingsPage = new RecordingsViewModel(this);
        InvitationsPage = new InvitationsViewModel(this);
        TransfersPage = new FileTransferViewModel(this);
    }

    public EvnoNo.Agent.Session.EvnoNoAgent Agent { get; }
    public AgentSettings Settings { get; }
    public DeploymentConfig Deployment { get; }
    public EvnoNo.App.Models.AddressBook AddressBook { get; }
    public LanDiscovery Discovery => _discovery;
    public Connectivity Connectivity { get; }

    public HomeViewModel Home { get; }
    public SignInViewModel SignIn { get; }
    public SettingsViewModel SettingsPage { get; }
    public DevicesViewModel DevicesPage { get; }
    public HistoryViewModel HistoryPage { get; }
    public RecordingsViewModel RecordingsPage { get; }
    public InvitationsViewModel InvitationsPage { get; }
    public FileTransferViewModel TransfersPage { get; }

    public Localizer Text => Localizer.Instance;

    /// <summary>The policy the server has currently handed this agent.</summary>
    public ClientPolicy Policy => Agent.Policy;

    /// <summary>Shows the consent prompt and resolves with what the host allowed. Null means refused.</summary>
    public Func<IncomingConnection, CancellationToken, Task<SessionPermissions>>? ConsentHandler { get; set; }

    private async Task<string?> PromptForPasswordAsync(PasswordRequest request, CancellationToken cancellationToken)
    {
        var prompt = new RemotePasswordViewModel(request.MachineName, request.Retry);
        // ShowModal touches bound state, so it runs on the UI thread, and it completes before the
        // answer is awaited.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowModal(prompt)).GetTask().ConfigureAwait(false);
        // A cancelled request dismisses the prompt on the UI thread. The registration is disposed
        // once the method returns, so a late cancel no longer touches the prompt.
        using var registration = cancellationToken.Register(() =>
            Avalonia.Threading.Dispatcher.UIThread.Post(prompt.Dismiss));
        var password = await prompt.Answer.ConfigureAwait(false);
        // The password is only stored when it is non-empty and the user ticked Remember, and only
        // once it got in (SavePasswordUsed).
        _rememberPasswordFor = password is { Length: > 0 } && prompt.Remember ? request.Target : null;
        return password;
    }

    /// <summary>
    /// Saves the password typed at the prompt once it got in, when Remember was ticked there. It is
    /// protected with this device's identity before it reaches the address book.
    /// </summary>
    internal void SavePasswordUsed(ViewerSession viewer)
    {
        if (viewer.PasswordUsed is { } used && Interlocked.Exchange(ref _rememberPasswordFor, null) is { } target)
        {
            AddressBook.SetSavedPassword(target, EvnoNo.App.Models.LocalSecret.Protect(Agent.Identity, used));
        }
    }

    private async Task<SessionPermissions?> PromptForConsentAsync(
        IncomingConnection connection, CancellationToken cancellationToken)
    {
        var prompt = new ConsentPromptViewModel(connection, Settings.ResolveDisplayName());
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => ConsentPromptRequested?.Invoke(prompt)).GetTask().ConfigureAwait(false);
        // Same cancellation rule as the password prompt: a cancelled connection dismisses the
        // consent dialog on the UI thread.
        using var registration = cancellationToken.Register(() =>
            Avalonia.Threading.Dispatcher.UIThread.Post(prompt.Dismiss));
        return await prompt.Answer.ConfigureAwait(false);
    }

    private async Task HandleInvitationAsync(SessionInvitationNotice invitation)
    {
        var prompt = new InvitationPromptViewModel(invitation);
        ShowModal(prompt);
        // ConfigureAwait(true) keeps the navigation and the Home edits below on the UI thread.
        if (!await prompt.Answer.ConfigureAwait(true))
        {
            return;
        }

        Navigate(ShellPage.Home);
        Home.TargetId = invitation.FromNumericId;
        await Home.ConnectToTypedCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Restores a saved session if it still works, otherwise registers anonymously when the
    /// deployment allows it, otherwise shows the sign-in screen.
    /// </summary>
    public async Task InitialiseAsync()
    {
        IsBusy = true;
        StartupError = null;
        try
        {
            // A saved session outranks the anonymous path: the account owns the device.
            if (!string.IsNullOrEmpty(Settings.RefreshToken))
            {
                // StartAsync returns null on success; otherwise it returns the message to show.
                var problem = await Agent.StartAsync(_lifetime.Token);
                if (problem is null)
                {
                    await OnSignedInAsync();
                    return;
                }

                StatusMessage = problem;
                if (Agent.SavedSessionUnreachable)
                {
                    // The saved account still identifies this desk even though the server cannot
                    // be reached. The main app stays available; IsSignedIn remains false until the
                    // device is actually online.
                    StartRetrying();
                    return;
                }

                // The saved session was refused for a reason other than reachability. The token is
                // dropped and saved, and startup falls through to the anonymous path below.
                Settings.RefreshToken = null;
                Settings.Save();
            }

            if (Deployment.AllowAnonymousUse)
            {
                var problem = await Agent.StartAnonymousAsync(_lifetime.Token);
                if (problem is null)
                {
                    await OnReadyAsync(signedIn: false);
                    return;
                }

                // Server refused registration (e.g. remote access disabled).
                // Show the error on the home page; the Connect button will handle the gate.
                StartupError = Agent.BlockedReason is null ? problem : null;
                // Keep the main window usable; retry in case the server comes back.
                StartRetrying();
                return;
            }

            StartupError = "Bu kurulumda kullanmak için giriş yapmanız gerekiyor.";
        }
        catch (Exception exception)
        {
            // The local window, settings and exit path are already live. Do not keep the app on a
            // blocked screen only because the remote service is temporarily unavailable.
            StartupError = exception.Message;
            StartRetrying();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Once the server has been contacted, offers this machine for connections when the settings
    /// ask for that at launch and the agent has not already started.
    /// </summary>
    public void StartRegistration()
    {
        if (Settings.StartHostOnLaunch && (IsSignedIn || IsAnonymous) && !Agent.IsHosting)
        {
            _ = ToggleHostingAsync();
        }
        IsHosting = Agent.IsHosting;
    }

    /// <summary>
    /// Keeps trying to connect while the app is offline. Starts once, waits 5 seconds at first and
    /// backs off up to 60 s until a connection succeeds or the app shuts down.
    /// </summary>
    private void StartRetrying()
    {
        // Only one retry loop runs at a time. Every exit that ends in a connection resets _retry
        // to null, so a later failure can start a fresh loop.
        _retry ??= RetryStartupAsync();
    }

    private Task? _retry;

    private async Task RetryStartupAsync()
    {
        var delay = TimeSpan.FromSeconds(5);
        // IsSignedIn and IsAnonymous both false means we haven't successfully connected yet.
        while (!_lifetime.IsCancellationRequested && !IsSignedIn && !IsAnonymous)
        {
            try
            {
                // The wait comes before the attempt, so the first retry happens 5 s after the
                // failure that started the loop.
                await Task.Delay(delay, _lifetime.Token).ConfigureAwait(true);

                // Try the saved session first — the account still identifies this device
                // even after the server was temporarily unreachable on startup.
                if (!string.IsNullOrEmpty(Settings.RefreshToken))
                {
                    var problem = await Agent.StartAsync(_lifetime.Token).ConfigureAwait(true);
                    if (problem is null)
                    {
                        StatusMessage = string.Empty;
                        await OnSignedInAsync().ConfigureAwait(true);
                        _retry = null;
                        return;
                    }

                    StatusMessage = problem;
                    if (Agent.SavedSessionUnreachable)
                    {
                        // The continue skips the shared back-off step at the bottom of the loop,
                        // so the delay is grown here instead. The refresh token is kept for the
                        // next attempt, and the anonymous path is not tried.
                        delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 1.5, 60));
                        continue;
                    }

                    // Any answer other than "unreachable" means the token is no longer accepted.
                    // Clearing and saving it sends this and every later pass down the anonymous
                    // path instead.
                    Settings.RefreshToken = null;
                    Settings.Save();
                }

                if (!Deployment.AllowAnonymousUse)
                {
                    // No saved session and anonymous is off; nothing more to do.
                    return;
                }

                var anonymousProblem = await Agent.StartAnonymousAsync(_lifetime.Token).ConfigureAwait(true);
                if (anonymousProblem is null)
                {
                    await OnReadyAsync(signedIn: false).ConfigureAwait(true);
                    _retry = null;
                    return;
                }

                StatusMessage = anonymousProblem;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception) when (exception
                is System.Net.Http.HttpRequestException
                or System.IO.IOException
                or InvalidOperationException)
            {
                // Still disconnected — wait and try again.
            }

            // Back-off factor is 1.5 with a 60 s cap. Starting from 5 s the waits are 5, 7.5,
            // 11.25, 16.9, 25.3, 38.0, 57.0, then 60 s for every later attempt.
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 1.5, 60));
        }

        _retry = null;
    }

    public Task OnSignedInAsync() => OnReadyAsync(signedIn: true);

    private async Task OnReadyAsync(bool signedIn)
    {
        // Exactly one of the two flags is true once ready. The retry loop and HandleLink treat
        // "both false" as not yet connected.
        IsSignedIn = signedIn;
        IsAnonymous = !signedIn;
        StartupError = null;
        NumericId = Agent.NumericId;
        // The display name falls back to the email and then to an empty string when the profile or
        // its fields are null.
        AccountName = Agent.Profile?.DisplayName ?? Agent.Profile?.Email ?? string.Empty;
        AccountEmail = Agent.Profile?.Email ?? string.Empty;
        // Mirror the real state. Hardcoding true here once showed "serving" for every device.
        IsHosting = Agent.IsHosting;
        // Not awaited: a slow or failed avatar fetch must not delay the rest of readiness.
        _ = RefreshAccountAvatarAsync();
        // The agent generated a random password at start-up, before policy/settings were
        // loaded. Now that we have both, regenerate honouring password length and policy.
        RegenerateSessionPassword();
        StartDiscovery();
        await Home.RefreshAsync();
        if (signedIn)
        {
            await RefreshNotificationsAsync();
        }

        _ = CheckServerMessagesAsync();

        // A `evnono://` link that arrived while we were signed out was parked, not dropped.
        // Connect to its target now the shell is ready.
        if (_pendingConnect is { } pending)
        {
            // Cleared before the await, so a second OnReadyAsync that starts during the connect
            // cannot replay the same link.
            _pendingConnect = null;
            await ConnectFromLinkAsync(pending);
        }
    }

    private void OnPolicyApplied(ClientPolicy policy)
    {
        OnPropertyChanged(nameof(Policy));
        SettingsPage.OnPolicyApplied(policy);

        // The server may request a language, but only until the user has deliberately
        // chosen one — once they have, their choice stays.
        if (!string.IsNullOrWhiteSpace(policy.Language) && string.IsNullOrWhiteSpace(Settings.Language))
        {
            Localizer.Instance.Current = Localizer.Resolve(policy.Language);
        }

        // The policy is authoritative over this box. A forbidden password means remote
        // input would be blocked anyway — so the window must say so instead of showing a
        // password nobody can type. Regenerating it on the next policy change restores it.
        if (policy.AllowSessionPassword is false)
        {
            // The hidden password stops letting viewers in at once, and stays hidden until a later
            // policy allows it again.
            SessionPassword = null;
            Agent.SessionPasswordHash = null;
            return;
        }

        RegenerateSessionPassword();
    }

    [RelayCommand]
    public void RegenerateSessionPassword()
    {
        // HasUnattendedPassword is computed from Settings and has no change notification of its
        // own. It is raised here on every recompute so the view picks up edits made in settings.
        OnPropertyChanged(nameof(HasUnattendedPassword));

        // When the session password is switched off locally or forbidden by policy, both the
        // displayed value and the agent's hash are cleared.
        if (!Settings.SessionPasswordEnabled || Policy.AllowSessionPassword is false)
        {
            SessionPassword = null;
            Agent.SessionPasswordHash = null;
            return;
        }

        // An unattended password is set: there is no one to read it, so never show one.
        if (Settings.UnattendedAccessEnabled && !string.IsNullOrEmpty(Settings.UnattendedPasswordHash))
        {
            SessionPassword = null;
            Agent.SessionPasswordHash = null;
            return;
        }

        // The saved length is forced into 6..16. For example, 4 becomes 6 and 20 becomes 16.
        var password = PasswordHasher.GenerateOneTimePassword(
            Math.Clamp(Settings.SessionPasswordLength, 6, 16));
        SessionPassword = password;
        // Only the hash is handed to the agent. The plain text is kept solely for display in
        // SessionPassword.
        Agent.SessionPasswordHash = PasswordHasher.Hash(password);
    }

    private void StartDiscovery()
    {
        // The IsRunning guard also keeps PeerFound and PeerLost from being subscribed again when
        // OnReadyAsync runs more than once, for example after a sign-out followed by anonymous
        // registration.
        if (!Settings.LanDiscoveryEnabled || _discovery.IsRunning)
        {
            return;
        }

        _discovery.SelfAnnouncement = new DiscoveredPeer
        {
            NumericId = Agent.NumericId,
            MachineName = Settings.ResolveDisplayName(),
            Platform = EvnoNo.Agent.Session.HostSession.DescribePlatform(),
            Fingerprint = Agent.Identity.Fingerprint,
            Address = string.Empty,
            Port = Settings.DirectPort
        };
        _discovery.PeerFound += _ => Avalonia.Threading.Dispatcher.UIThread.Post(Home.RefreshLocalNetwork);
        _discovery.PeerLost += _ => Avalonia.Threading.Dispatcher.UIThread.Post(Home.RefreshLocalNetwork);
        _discovery.AnnounceEndpoint = new(System.Net.IPAddress.Parse(Settings.LanDiscoveryAddress), LanDiscovery.DefaultPort);
        _discovery.TryStart();
    }

    [RelayCommand]
    public async Task ToggleHostingAsync()
    {
        if (Agent.IsHosting)
        {
            await Agent.StopHostingAsync();
        }
        else
        {
            await Agent.StartHostingAsync(_lifetime.Token);
        }

        // The state is re-read from the agent after either call rather than flipped.
        IsHosting = Agent.IsHosting;
    }

    [RelayCommand]
    private void ShowSignIn()
    {
        // Sign-in is a modal flow. Without this, leaving it half-way (mode "TwoFactor", a
        // visible code field) reopened still mid-flow.
        SignIn.Reset();
        IsSignInOpen = true;
    }

    [RelayCommand]
    private void DismissStartupError() => StartupError = null;

    [RelayCommand]
    private void CloseSignIn() => IsSignInOpen = false;

    /// <summary>
    /// Shows a modal, dismissing whatever is already open. The content's Closed event is what
    /// puts the app back in front of the customer — without it the modal would be invisible
    /// while still capturing input.
    /// </summary>
    public void ShowModal(ModalViewModel content)
    {
        // The previous modal is dismissed before the new one is assigned. Its Closed handler still
        // sees itself in Modal, clears it, and the new content is set right after.
        Modal?.Dismiss();
        content.Closed += () =>
        {
            // A replaced modal can close later. This check stops it from clearing the one that
            // replaced it.
            if (ReferenceEquals(Modal, content))
            {
                Modal = null;
            }
        };
        Modal = content;
    }

    [RelayCommand]
    private void InviteToSession() => ShowModal(new InviteSessionViewModel(this));

    [RelayCommand]
    private void ShowInstall() => ShowModal(new InstallViewModel(this));

    [RelayCommand]
    private void ShowWorkspaces()
    {
        if (IsSignedIn)
        {
            ShowModal(new WorkspacesViewModel(this));
        }
    }

    [RelayCommand]
    private void ShowProfile()
    {
        if (IsSignedIn)
        {
            ShowModal(new ProfileViewModel(this));
        }
    }

    [RelayCommand]
    public async Task SignOutAsync()
    {
        await Agent.Api.SignOutAsync();
        Settings.RefreshToken = null;
        Settings.Save();
        IsSignedIn = false;
        AccountName = string.Empty;
        AccountEmail = string.Empty;
        AccountAvatar = null;
        CurrentPage = ShellPage.Home;

        // Stay in the app rather than dropping back to the locked sign-in
        // screen. Re-register anonymously so the device stays reachable.
        if (Deployment.AllowAnonymousUse)
        {
            // Signing out re-registers anonymously. If that fails, the error is shown and the
            // sign-in screen reopens.
            var problem = await Agent.StartAnonymousAsync(_lifetime.Token);
            if (problem is null)
            {
                await OnReadyAsync(signedIn: false);
            }
            else
            {
                StartupError = problem;
                ShowSignIn();
            }
        }
    }

    [RelayCommand]
    public void Navigate(ShellPage page) => CurrentPage = page;

    public void ShowAnnouncement(EvnoNo.Protocol.Contracts.Announcement announcement)
    {
        var view = new AnnouncementViewModel(announcement);
        view.Closed += () =>
        {
            // Recording the id here keeps CheckServerMessagesAsync from showing this announcement
            // again on the next start.
            Settings.LastSeenAnnouncementId = announcement.Id;
            Settings.Save();
            Announcement = null;
        };
        Announcement = view;
        Navigate(ShellPage.Home);
    }

    // The sidebar footer repeats the version the update dialog advertises as the one
    // being replaced — "v0.1.1 → 0.2.0" next to a footer that said "Wersja 0.1.1" read
    // as if the update had not been installed. One place, one label, used by both windows.
    public static string AppVersionLabel => $"v{AppVersion.Current}";

    /// <summary>True when unattended access is on and has a password set.</summary>
    public bool HasUnattendedPassword => Settings.UnattendedAccessEnabled
                                         && !string.IsNullOrEmpty(Settings.UnattendedPasswordHash);

    [RelayCommand]
    private void ShowPasswordSettings()
    {
        SettingsPage.Section = SettingsSection.Security;
        Navigate(ShellPage.Settings);
    }

    /// <summary>The view model behind the current page. Pages keep their own models so state survives navigation.</summary>
    public object CurrentPageModel => CurrentPage switch
    {
        ShellPage.Home => Home,
        ShellPage.Devices => DevicesPage,
        ShellPage.Transfers => TransfersPage,
        ShellPage.Sessions => HistoryPage,
        ShellPage.Recordings => RecordingsPage,
        ShellPage.Invitations => InvitationsPage,
        ShellPage.Settings => SettingsPage,
        _ => Home
    };

    /// <summary>
    /// Each page reloads its data when it is entered. Home is refreshed only from OnReadyAsync.
    /// </summary>
    partial void OnCurrentPageChanged(ShellPage value)
    {
        OnPropertyChanged(nameof(CurrentPageModel));
        switch (value)
        {
            case ShellPage.Devices:
                _ = DevicesPage.RefreshAsync();
                break;
            case ShellPage.Sessions:
                _ = HistoryPage.RefreshAsync();
                break;
            case ShellPage.Recordings:
                RecordingsPage.Refresh();
                break;
            case ShellPage.Invitations:
                _ = InvitationsPage.RefreshAsync();
                break;
            case ShellPage.Transfers:
                _ = TransfersPage.RefreshLocalAsync();
                break;
        }
    }

    [RelayCommand]
    private async Task ShowNotificationsAsync()
    {
        Navigate(ShellPage.Sessions);
        // Anonymous use has no notifications, and with nothing unread there is no server call to
        // make.
        if (!IsSignedIn || UnreadNotifications == 0)
        {
            return;
        }

        try
        {
            await Agent.Api.MarkAllNotificationsReadAsync(_lifetime.Token);
            // The counter is zeroed only after the server accepted the call. On failure it keeps
            // the old value.
            UnreadNotifications = 0;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or SessionExpiredException or OperationCanceledException)
        {
        }
    }

    public async Task CheckServerMessagesAsync()
    {
        try
        {
            var announcement = await Agent.Api.GetCurrentAnnouncementAsync(_lifetime.Token);
            // LastSeenAnnouncementId is written when the overlay closes, so an announcement
            // already dismissed is not shown again.
            if (announcement is not null && announcement.Id != Settings.LastSeenAnnouncementId)
            {
                ShowAnnouncement(announcement);
            }
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException
            or HttpRequestException or OperationCanceledException or NotSupportedException)
        {
        }

        // Announcements are still checked when update checks are turned off; only the update step
        // is skipped.
        if (!Settings.CheckForUpdates)
        {
            return;
        }

        try
        {
            await CheckForUpdateAsync();
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException
            or HttpRequestException or OperationCanceledException or NotSupportedException)
        {
        }
    }

    public async Task CheckForUpdateAsync()
    {
        var currentVersion = AppVersion.Current;

        var response = await Agent.Api.CheckForUpdateAsync(currentVersion, Settings.UpdateChannel, _lifetime.Token);
        if (response is { UpdateAvailable: true, Release: { } release})
        {
            // An open prompt for the same version is left in place. A new one is built only when
            // none exists, the last one was closed, or the release differs.
            if (Update is null || Update.IsClosed || Update.Version != release.Version)
            {
                Update = new UpdateViewModel(release, response.UpdateRequired, currentVersion);
            }
        }
    }

    private async Task CheckForUpdatesPeriodicallyAsync()
    {
        // The first tick fires six hours after start. The check at start-up comes from
        // CheckServerMessagesAsync in OnReadyAsync.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));

        try
        {
            // Cancelling _lifetime makes WaitForNextTickAsync throw OperationCanceledException,
            // which ends the loop below.
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(true))
            {
                if (Settings.CheckForUpdates)
                {
                    // One failed check waits for the next tick instead of ending the timer.
                    try
                    {
                        await CheckForUpdateAsync().ConfigureAwait(true);
                    }
                    catch (Exception exception) when (exception is System.Text.Json.JsonException
                        or HttpRequestException or OperationCanceledException or NotSupportedException)
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private void ShowUpdate()
    {
        if (Update is not { } update)
        {
            return;
        }

        ShowModal(Update = update.Reopen());
    }

    [RelayCommand]
    private void CheckForUpdatesNow()
    {
        // An existing update dialog is reopened while it is still open or has a release to show.
        // Otherwise a fresh dialog performs the check itself.
        if (Update is { } existing && (!existing.IsClosed || existing.ShowRelease))
        {
            ShowModal(Update = existing.Reopen());
            return;
        }

        var currentVersion = AppVersion.Current;
        var check = new UpdateViewModel(currentVersion, token => Agent.Api.CheckForUpdateAsync(currentVersion, Settings.UpdateChannel, token));
        // Storing the found release lets ShowUpdate reopen it later without checking again.
        check.Found += found => Update = found;
        ShowModal(check);
    }

    /// <summary>
    /// Routes a `evnono://connect/...` link to a session, or parks it until the app is ready.
    ///
    /// A link can arrive while signed out — a second launch after single-instance redirection,
    /// or a fresh launch that was also signing in. `!IsSignedIn` alone is not enough readiness:
    /// an app still reaching its server is not "not signed in", it is just early. Parking
    /// covers both.
    /// </summary>
    public void HandleLink(EvnoNo.Agent.Client.ProtocolRequest request)
    {
        if (!IsSignedIn && !IsAnonymous)
        {
            // Only the latest parked link is kept. A second link that arrives before the shell is
            // ready replaces the first.
            _pendingConnect = request;
            return;
        }

        _ = ConnectFromLinkAsync(request);
    }

    private EvnoNo.Agent.Client.ProtocolRequest? _pendingConnect;

    private async Task ConnectFromLinkAsync(EvnoNo.Agent.Client.ProtocolRequest request)
    {
        Navigate(ShellPage.Home);
        Home.TargetId = request.Target;
        // A link without a password clears the field instead of leaving one typed earlier.
        Home.ConnectPassword = request.Password ?? string.Empty;
        WindowActivationRequested?.Invoke();
        await Home.ConnectToTypedCommand.ExecuteAsync(null);
    }

    /// <summary>Raised so the window code can bring an iconified window back to the front.</summary>
    public event Action? WindowActivationRequested;

    [ObservableProperty] private string _sessionPassword = string.Empty;
    [ObservableProperty] private bool _isHosting;
    [ObservableProperty] private int _unreadNotifications;

    /// <summary>Raised when a host prompt needs showing — the dialog owns that window, not the view model.</summary>
    public event Action<ConsentPromptViewModel>? ConsentPromptRequested;

    /// <summary>Raised to bring the chat with a viewer forward.</summary>
    public event Action<IncomingSessionViewModel>? IncomingChatRequested;

    /// <summary>Raised to bring one of this desk's own outgoing sessions back to the front.</summary>
    public event Action<OutgoingSessionViewModel>? OutgoingShowRequested;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private Avalonia.Media.Imaging.Bitmap? _accountAvatar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStartupError))]
    private bool _isSignInOpen;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private ModalViewModel? _modal;

    /// <summary>The dismissable overlay, or null. One at a time — opening another replaces it.</summary>
    [ObservableProperty] private AnnouncementViewModel? _announcement;

    /// <summary>Window-level prompt for a new version. Lives on the shell, not the home page.</summary>
    [ObservableProperty] private UpdateViewModel? _update;

    /// <summary>
    /// Registers an outgoing session that outlives its chat window, so it stays visible and can
    /// be brought back after the window is closed.
    /// </summary>
    public void TrackOutgoing(SessionWindowViewModel session, string target)
    {
        // Registering the same session twice is ignored, so one session never shows two cards.
        if (OutgoingSessions.Any(card => ReferenceEquals(card.Session, session)))
        {
            return;
        }

        var card = new OutgoingSessionViewModel(session, target);
        card.ShowRequested += requested => OutgoingShowRequested?.Invoke(requested);
        OutgoingSessions.Add(card);
    }

    public void UntrackOutgoing(SessionWindowViewModel session)
    {
        var card = OutgoingSessions.FirstOrDefault(card => ReferenceEquals(card.Session, session));
        if (card is not null)
        {
            // The card is disposed before removal, releasing whatever it holds on the session.
            card.Dispose();
            OutgoingSessions.Remove(card);
        }
    }

    public void TrackIncoming(HostSession session)
    {
        // The same duplicate guard applies to incoming sessions.
        if (IncomingSessions.Any(card => ReferenceEquals(card.Session, session)))
        {
            return;
        }
        var card = new IncomingSessionViewModel(session);
        card.ChatRequested += requested => IncomingChatRequested?.Invoke(requested);
        IncomingSessions.Add(card);
    }

    public void UntrackIncoming(HostSession session)
    {
        var card = IncomingSessions.FirstOrDefault(card => ReferenceEquals(card.Session, session));
        if (card is not null)
        {
            card.Dispose();
            IncomingSessions.Remove(card);
        }
    }

    public Func<Task<string?>>? ClipboardReader { get; set; }

    /// <summary>
    /// Without a reader installed, this yields null instead of throwing.
    /// </summary>
    public Task<string?> ReadClipboardAsync() => ClipboardReader?.Invoke() ?? Task.FromResult<string?>(null);

    public async Task RefreshNotificationsAsync()
    {
        if (!IsSignedIn)
        {
            return;
        }

        try
        {
            UnreadNotifications = await Agent.Api.GetUnreadCountAsync(_lifetime.Token);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or SessionExpiredException or OperationCanceledException)
        {
        }
    }

    public ActiveSessionViewModel TrackSession(ViewerSession session, string title)
    {
        var tracked = new ActiveSessionViewModel(session, title);
        ActiveSessions.Add(tracked);
        // Ended may be raised off the UI thread, so removing from the bound collection is posted
        // to it.
        session.Ended += _ => Avalonia.Threading.Dispatcher.UIThread.Post(() => ActiveSessions.Remove(tracked));
        return tracked;
    }

    public async ValueTask ShutdownAsync()
    {
        // Cancelling first stops the retry loop, the update timer and pending delays before
        // discovery and the agent are disposed underneath them.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await _discovery.DisposeAsync().ConfigureAwait(false);
        await Agent.DisposeAsync().ConfigureAwait(false);

        // Settings and the address book are saved only after the agent has been disposed.
        Settings.Save();
        AddressBook.Save();
        // Token on a disposed source throws. Replacing it keeps later reads of _lifetime.Token
        // valid, though they start out uncancelled.
        _lifetime.Dispose();
        _lifetime = new CancellationTokenSource();
    }
}
