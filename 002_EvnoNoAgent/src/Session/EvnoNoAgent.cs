using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Encoding;
using EvnoNo.Agent.Transport;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;

namespace EvnoNo.Agent.Session;

/// <summary>
/// The background service that keeps this machine reachable: it holds identity, maintains the
/// signalling connection, accepts incoming sessions, and connects out to others.
/// </summary>
public sealed partial class EvnoNoAgent : IAsyncDisposable
{
    private readonly AgentSettings _settings;
    private readonly DeviceIdentity _identity;

    private EvnoNoApiClient? _api;
    private AnonymousClient? _anonymous;
    private SignalingClient? _signaling;

    private DirectTransportListener? _listener;
    private TurnRelayHost? _turn;
    private Task? _acceptLoop;
    private Task? _publicAddressProbe;
    private ServerInfo? _serverInfo;
    private readonly ConcurrentDictionary<string, HostSession> _hostSessions = new();
    private readonly CancellationTokenSource _lifetime = new();

    public ClientPolicy Policy { get; private set; } = ClientPolicy.Unrestricted;

    public EvnoNoAgent(AgentSettings settings)
    {
        _settings = settings;
        _identity = AgentSettings.LoadIdentity();
        // The codec preference is static, so it applies to every decoder in the process, not just
        // this agent. ApplyPolicy can replace it later.
        FrameDecoder.PreferredCodec = settings.VideoCodec;
    }

    /// <summary>
    /// The viewer sessions this agent has open as the controlling side, so an incoming instruction
    /// to wind them down has somewhere to land.
    /// </summary>
    private readonly ConcurrentDictionary<string, ViewerSession> _viewerSessions = new(StringComparer.OrdinalIgnoreCase);

    public DeviceIdentity Identity => _identity;
    public AgentSettings Settings => _settings;

    /// <summary>The server-assigned numeric ID once enrolled; until then, the locally derived one.</summary>
    public string NumericId => Device?.NumericId ?? AnonymousNumericId ?? _identity.NumericId;

    public string Fingerprint => _identity.Fingerprint;

    public DeviceSummary? Device { get; private set; }
    public AccountProfile? Profile => _api?.Profile;
    public EvnoNoApiClient Api => _api ??= CreateApi();
    public bool IsOnline => _signaling?.IsConnected == true;
    public bool IsHosting { get; private set; }

    /// <summary>True when running without EvnoNo accounts: no sign-in, and hence no device list,
    /// address book, or setting sync.</summary>
    public bool IsAnonymous { get; private set; }

    /// <summary>Fires when an administrator's policy for this machine is applied.</summary>
    public event Action<ClientPolicy>? PolicyChanged;

    public IReadOnlyCollection<HostSession> ActiveHostSessions => _hostSessions.Values.ToArray();

    public event Action<HostSession>? HostSessionStarted;

    /// <summary>
    /// The password hash currently demanded of any host that requires one.
    /// </summary>
    public string? SessionPasswordHash { get; set; }

    /// <summary>Invoked to get a local user's consent; returns the granted permissions, or null to refuse.</summary>
    public Func<IncomingConnection, CancellationToken, Task<SessionPermissions?>>? ConsentPrompt { get; set; }

    /// <summary>Invoked when a host demands a password and none was supplied.</summary>
    public Func<PasswordRequest, CancellationToken, Task<string?>>? PasswordPrompt { get; set; }

    public event Action<string>? StatusChanged;
    public event Action<HostSession, string>? HostSessionEnded;
    public event Action<bool>? OnlineStateChanged;

    /// <summary>
    /// Why this machine has been blocked from working, and so should not offer to start a host
    /// session at all. Null while it may proceed.
    /// </summary>
    public string? BlockedReason { get; private set; }
    public event Action<string?>? AccessBlocked;

    public event Action<SessionInvitationNotice>? SessionInvited;

    public event Action<Announcement>? AnnouncementReceived;
    public event Action? AnnouncementWithdrawn;
    public event Action<string, string>? ReleasePublished;
    public event Action? ElevationRestartRequested;
    public event Action<string, string>? SwitchSidesRequested;
    public event Action<string>? TunnelOpened;

    /// <summary>Connects and enrols; the UI must call this after keys exist and credentials are loaded.</summary>
    public async Task<string?> StartAsync(CancellationToken cancellationToken = default)
    {
        _api = CreateApi();
        // Reset on every start, so a caller never sees the outcome of an earlier attempt.
        SavedSessionUnreachable = false;

        // With no saved token nothing is sent to the server, and the caller gets a sign-in
        // message.
        if (string.IsNullOrEmpty(_settings.RefreshToken))
        {
            return "Not signed in.";
        }

        if (!await _api.RestoreSessionAsync(_settings.RefreshToken, cancellationToken).ConfigureAwait(false))
        {
            // The saved refresh token is revoked, expired, or the device was removed. Say so,
            // so the caller can offer to enrol again rather than leave the tray dead.
            if (_api.LastRefreshWasUnreachable)
            {
                SavedSessionUnreachable = true;
                return "Sunucuya ulaşılamadı, oturumunuz korunuyor; yeniden deneniyor...";
            }

            return "Your saved session is no longer valid. Sign in again.";
        }

        return await EnrolAndConnectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the saved session could not be re-checked right now, as opposed to having been
    /// revoked — the caller keeps trying instead of forgetting the account.
    /// </summary>
    public bool SavedSessionUnreachable { get; private set; }

    private EvnoNoApiClient CreateApi()
    {
        var client = new EvnoNoApiClient(_settings.ServerUrl)
        {
            // A client that enrolled anonymously passes its anonymous token too.
            FallbackTokenProvider = () => _anonymous?.Current?.AccessToken,
        };

        // Keep the refresh token current so the next launch resumes without prompting.
        client.RefreshTokenChanged += token =>
        {
            // An empty token never overwrites the stored one, so the next launch can still try to
            // resume.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            _settings.RefreshToken = token;
            _settings.Save();
        };

        return client;
    }

    /// <summary>
    /// Runs without an account: the machine is reachable, but nothing synchronises or recognises
    /// anyone across devices.
    /// </summary>
    /// <returns>Null on success, otherwise the reason this machine could not start.</returns>
    public async Task<string?> StartAnonymousAsync(CancellationToken cancellationToken = default)
    {
        _anonymous = new AnonymousClient(_settings.ServerUrl, _identity);
        var registration = await _anonymous.RegisterAsync(
            _settings.ResolveDisplayName(), HostSession.DescribePlatform(), cancellationToken).ConfigureAwait(false);
        if (registration is null)
        {
            // Refused rather than unreachable — typically a disabled server or a quota.
            var refused = _anonymous.LastError ?? "Bu sunucuda hesapsız kullanım açık değil.";
            // Only a refusal flagged as a block puts the machine into the blocked state. Other
            // refusals are simply returned.
            if (_anonymous.LastRefusalWasBlock)
            {
                BlockedReason = refused;
                AccessBlocked?.Invoke(refused);
            }

            return refused;
        }

        IsAnonymous = true;
        AnonymousNumericId = registration.NumericId;
        AnonymousDeviceId = registration.DeviceId;
        // If the registration says blocked but gives no reason, a fixed message is used in its
        // place.
        ApplyBlockState(registration.Blocked, registration.BlockedReason ?? "Bu cihaz yönetici tarafından engellendi.");

        // A signed-in connection from before signing out gives way to the anonymous one.
        if (_signaling is not null)
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
        }

        _signaling = new SignalingClient(_settings.ServerUrl, registration.DeviceId,
            () => _anonymous?.Current?.AccessToken);
        // Signalling is wired before it connects, so no event raised during the first connection
        // is missed. Policy is fetched only after that.
        WireSignalling();
        await ConnectSignallingAsync(cancellationToken).ConfigureAwait(false);
        await RefreshPolicyAsync(cancellationToken).ConfigureAwait(false);

        if (_settings.StartHostOnLaunch)
        {
            await StartHostingAsync(cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// Works out this machine's public address once — through STUN — and sends it up, so
    /// connecting to it directly does not depend on the endpoint the server happened to see.
    /// </summary>
    private async Task RefreshPublicAddressAsync(string[]? stunServers)
    {
        // One probe at a time. A probe that finished before its task was stored counts as done.
        if (_publicAddressProbe is { IsCompleted: false })
        {
            return;
        }

        // The probe runs on its own, and the caller gets control back as soon as it is started.
        // The finally block clears the marker however the probe ends, so the next policy refresh
        // can start another.
        _publicAddressProbe = Task.Run(async () =>
        {
            try
            {
                var address = await Diagnostics.PublicAddress.DiscoverAsync(stunServers, _lifetime.Token)
                    .ConfigureAwait(false);
                // A failed discovery, or an address that has not changed, causes no
                // re-registration. Only a genuine change costs a round trip to the server.
                if (address is null || address == Diagnostics.MachineInventory.PublicIpAddress)
                {
                    return;
                }

                Diagnostics.MachineInventory.PublicIpAddress = address;

                // Re-enrol so the server's record carries it too.
                await ReportInventoryAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or SessionExpiredException)
            {
                // The next policy refresh tries again.
            }
            finally
            {
                _publicAddressProbe = null;
            }
        });

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>Re-enrols only to refresh the inventory, leaving everything else as it is.</summary>
    private async Task ReportInventoryAsync()
    {
        // An enrolled account re-registers with proof of its key. An anonymous device repeats its
        // anonymous registration. With neither, nothing is sent.
        if (_api is not null && Device is not null)
        {
            // If registration returns nothing, the previous device summary is kept rather than
            // cleared.
            Device = await _api.RegisterDeviceAsync(DeviceRegistration(), _lifetime.Token).ConfigureAwait(false) ?? Device;
            return;
        }

        if (_anonymous is not null)
        {
            await _anonymous.RegisterAsync(
                _settings.ResolveDisplayName(), HostSession.DescribePlatform(), _lifetime.Token).ConfigureAwait(false);
        }
    }

    /// <summary>This machine as the server registers it, with a fresh proof of its identity key.</summary>
    private RegisterDeviceRequest DeviceRegistration()
    {
        var (challenge, signature) = _identity.ProveKey();
        return new RegisterDeviceRequest
        {
            IdentityKey = Convert.ToBase64String(_identity.PublicKey),
            Challenge = challenge,
            Signature = signature,
            MachineName = _settings.ResolveDisplayName(),
            Platform = HostSession.DescribePlatform(),
            OsVersion = Environment.OSVersion.VersionString,
            AppVersion = AppVersion.Current,
            UnattendedPasswordHash = _settings.UnattendedAccessEnabled ? _settings.UnattendedPasswordHash : null,
            Inventory = Diagnostics.MachineInventory.Collect()
        };
    }

    /// <summary>Records and announces a change in whether this machine is blocked.</summary>
    private void ApplyBlockState(bool blocked, string reason)
    {
        if (blocked)
        {
            // Repeating the same block reason raises no events, so a re-registration that finds
            // nothing changed stays silent. Unblocking announces only when the machine was
            // actually blocked.
            if (BlockedReason == reason)
            {
                return;
            }

            BlockedReason = reason;
            AccessBlocked?.Invoke(reason);
            StatusChanged?.Invoke(reason);
            return;
        }

        if (BlockedReason is null)
        {
            return;
        }

        BlockedReason = null;
        AccessBlocked?.Invoke(null);
    }

    public string? AnonymousNumericId { get; private set; }
    private string? AnonymousDeviceId { get; set; }

    /// <summary>
    /// Fetches what this account is allowed to do and enforces it locally. Re-run whenever the
    /// admin publishes a new policy, rather than waiting for the next launch.
    /// </summary>
    public async Task RefreshPolicyAsync(CancellationToken cancellationToken = default)
    {
        var accessToken = _api?.AccessToken ?? _anonymous?.Current?.AccessToken;
        if (accessToken is null)
        {
            return;
        }

        try
        {
            // An HttpClient rather than the API client, because the anonymous identity has a token
            // of its own and the account one may not have one at all.
            using var http = new HttpClient { BaseAddress = new Uri(_settings.ServerUrl.TrimEnd('/') + "/") };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var policy = await http.GetFromJsonAsync<ClientPolicy>("api/policy", EvnoNoJson.Options, cancellationToken)
                .ConfigureAwait(false);
            if (policy is null)
            {
                return;
            }

            Policy = policy;
            ApplyPolicy(policy);
            PolicyChanged?.Invoke(policy);

            // The server information describes the server rather than this account, so it is read
            // once: the STUN list, which is how this machine learns what its own public address is.
            if (_serverInfo is null)
            {
                _serverInfo = _api is not null
                    ? await _api.GetServerInfoAsync(cancellationToken).ConfigureAwait(false)
                    : await http.GetFromJsonAsync<ServerInfo>("api/server/info", EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);
            }
            // Not awaited. The STUN probe is started after every successful refresh, and its own
            // guard keeps it to one at a time.
            _ = RefreshPublicAddressAsync(_serverInfo?.StunServers);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException or System.Text.Json.JsonException)
        {
            // Keep the last policy in force rather than falling open when the server is unreachable.
        }
    }

    private void ApplyPolicy(ClientPolicy policy)
    {
        // In every block below, a null policy value means the administrator expressed no opinion,
        // and the local setting is left exactly as it is. An explicit false for unattended access
        // also discards the stored password hash, so switching it back on later needs a new
        // password.
        if (policy.AllowUnattendedAccess is false)
        {
            _settings.UnattendedAccessEnabled = false;
            _settings.UnattendedPasswordHash = null;
        }

        if (policy.AllowSessionPassword is false)
        {
            _settings.SessionPasswordEnabled = false;
        }

        if (policy.AllowRemoteControl is { } allowRemoteControl)
        {
            _settings.UnattendedPermissions = _settings.UnattendedPermissions with { ControlInput = allowRemoteControl };
        }

        if (policy.AllowFileTransfer is { } allowFileTransfer)
        {
            _settings.UnattendedPermissions = _settings.UnattendedPermissions with { TransferFiles = allowFileTransfer };
        }

        if (policy.AllowElevation is { } allowElevation)
        {
            _settings.UnattendedPermissions = _settings.UnattendedPermissions with { AllowElevation = allowElevation };
        }

        if (policy.AllowClipboardSync is { } allowClipboard)
        {
            _settings.ClipboardSyncEnabled = allowClipboard;
        }

        if (policy.AllowClipboardFiles is { } allowClipboardFiles)
        {
            _settings.ClipboardFilesEnabled = allowClipboardFiles;
        }

        if (policy.AllowFileManager is { } allowFileManager)
        {
            _settings.AllowFileManager = allowFileManager;
        }

        if (policy.AllowSystemInfo is { } allowSystemInfo)
        {
            _settings.AllowSystemInfoRequests = allowSystemInfo;
        }

        if (policy.AllowDrawing is { } allowDrawing)
        {
            _settings.AllowDrawing = allowDrawing;
        }

        if (policy.AllowPowerActions is { } allowPower)
        {
            _settings.AllowRemoteRestart = allowPower;
        }

        if (policy.AllowTcpTunnels is { } allowTcpTunnels)
        {
            _settings.AllowTcpTunnels = allowTcpTunnels;
        }

        if (policy.AllowRemoteRecording is { } allowRemoteRecording)
        {
            _settings.AllowRemoteRecording = allowRemoteRecording;
        }

        if (policy.AllowRemotePrinting is { } allowRemotePrinting)
        {
            _settings.RemotePrintingEnabled = allowRemotePrinting;
        }

        if (policy.AllowSecureAttention is { } allowSas)
        {
            _settings.AllowSecureAttention = allowSas;
        }

        if (policy.AllowLockLocalInput is { } allowLockInput)
        {
            _settings.AllowLockLocalInput = allowLockInput;
        }

        if (policy.AllowPrivacyMode is { } allowPrivacy)
        {
            _settings.AllowPrivacyMode = allowPrivacy;
        }

        if (policy.LockAccountOnSessionEnd is { } lockAccount)
        {
            _settings.LockAccountOnSessionEnd = lockAccount;
        }

        if (policy.ShowNoticeWhenInputBlocked is { } showNotice)
        {
            _settings.ShowNoticeWhenInputBlocked = showNotice;
        }

        if (policy.RecordIncomingSessions is { } recordIncoming)
        {
            _settings.RecordIncomingSessions = recordIncoming;
        }

        if (policy.MinimiseToTray is { } minimiseToTray)
        {
            _settings.MinimiseToTray = minimiseToTray;
        }

        if (policy.AllowWakeOnLan is { } allowWol)
        {
            _settings.WakeBeforeConnecting = allowWol;
        }

        if (policy.AllowUpdateCheck is { } allowUpdateCheck)
        {
            _settings.CheckForUpdates = allowUpdateCheck;
        }

        if (!string.IsNullOrWhiteSpace(policy.UpdateChannel))
        {
            _settings.UpdateChannel = policy.UpdateChannel;
        }

        if (!string.IsNullOrWhiteSpace(policy.VideoCodec))
        {
            _settings.VideoCodec = policy.VideoCodec;
            FrameDecoder.PreferredCodec = policy.VideoCodec;
        }

        if (policy.CaptureFrameRate is { } frameRate)
        {
            // Out-of-range values are pulled into 0 to 60 rather than rejected. For example, 90
            // becomes 60 and -5 becomes 0.
            _settings.CaptureFrameRate = Math.Clamp(frameRate, 0, 60);
        }

        if (policy.ScaleToFit is { } scale)
        {
            _settings.ScaleToFit = scale;
        }

        if (policy.ShowRemoteCursor is { } remoteCursor)
        {
            _settings.ShowRemoteCursor = remoteCursor;
        }

        if (policy.StartSessionsFullScreen is { } fullScreenStart)
        {
            _settings.StartSessionsFullScreen = fullScreenStart;
        }

        // An unrecognised name, in any letter case, leaves the current choice untouched rather
        // than resetting it.
        if (!string.IsNullOrWhiteSpace(policy.InteractiveAccess) &&
            Enum.TryParse<InteractiveAccess>(policy.InteractiveAccess, ignoreCase: true, out var access))
        {
            _settings.InteractiveAccess = access;
        }

        if (policy.AllowAudio is { } allowAudio)
        {
            _settings.AudioEnabled = allowAudio;
        }

        // A forced recording is the institution's decision, so it switches recording on; merely
        // allowing it never turns anything on by itself.
        if (policy.ForceSessionRecording is true)
        {
            _settings.AutoRecordSessions = true;
        }
        else if (policy.AllowSessionRecording is false)
        {
            _settings.AutoRecordSessions = false;
        }

        if (policy.RequirePrivacyScreen is { } requirePrivacy)
        {
            _settings.PrivacyBlankScreen = requirePrivacy;
        }

        if (policy.RequireLockOnDisconnect is { } requireLock)
        {
            _settings.LockOnDisconnect = requireLock;
        }

        if (policy.ShowSessionBanner is { } showBanner)
        {
            _settings.ShowSessionBanner = showBanner;
        }

        if (policy.AllowDirectConnections is { } allowDirect)
        {
            _settings.AllowDirectConnections = allowDirect;
        }

        if (policy.AllowLanDiscovery is { } allowLan)
        {
            _settings.LanDiscoveryEnabled = allowLan;
        }

        if (policy.StartHostOnLaunch is { } startOnLaunch)
        {
            _settings.StartHostOnLaunch = startOnLaunch;
        }

        if (!string.IsNullOrWhiteSpace(policy.Language))
        {
            _settings.Language = policy.Language;
        }

        if (policy.DarkTheme is { } darkTheme)
        {
            _settings.DarkTheme = darkTheme;
        }

        if (!string.IsNullOrWhiteSpace(policy.DefaultQuality) &&
            Enum.TryParse<QualityPreset>(policy.DefaultQuality, ignoreCase: true, out var quality))
        {
            _settings.DefaultQuality = quality;
        }

        // Saved once after every field is applied, so a policy is persisted as a whole rather than
        // setting by setting.
        _settings.Save();
    }

    /// <summary>
    /// Makes one of the signed-in account's other workspaces the active one, from the new access
    /// JWT and a fresh refresh token, and re-enrols under it.
    /// </summary>
    public async Task<string?> SwitchWorkspaceAsync(string workspaceId, CancellationToken cancellationToken = default)
    {
        var result = await Api.SwitchWorkspaceAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            return result.Error ?? "The workspace could not be switched.";
        }

        // The new refresh token is saved before re-enrolling, so it survives even if re-enrolment
        // then fails.
        _settings.RefreshToken = Api.RefreshToken;
        _settings.Save();
        return await ReenrolAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a workspace and switches to it.</summary>
    public async Task<string?> CreateWorkspaceAsync(string name, CancellationToken cancellationToken = default)
    {
        var result = await Api.CreateWorkspaceAsync(name, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            return result.Error ?? "The workspace could not be created.";
        }

        _settings.RefreshToken = Api.RefreshToken;
        _settings.Save();
        return await ReenrolAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// What a connection request sends as its caller: a device reports its machine name, but for a
    /// person the meaningful detail is whose account it is working under, alongside that machine.
    /// </summary>
    private string ResolveCallerName()
    {
        var machine = _settings.ResolveDisplayName();
        var owner = _api?.Profile?.DisplayName;
        // The account name is added only when it differs from the machine name, ignoring case. For
        // example, "Support Desk" on "PC-01" gives "Support Desk (PC-01)", while a matching name
        // gives just "PC-01".
        if (string.IsNullOrWhiteSpace(owner) || string.Equals(owner, machine, StringComparison.OrdinalIgnoreCase))
        {
            return machine;
        }

        return $"{owner} ({machine})";
    }

    private async Task<string?> ReenrolAsync(CancellationToken cancellationToken)
    {
        // The old signalling connection is stopped before Device is cleared. StartSignalingAsync
        // reads Device!.Id, which is only valid again once enrolment has set it.
        if (_signaling is not null)
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
            _signaling = null;
        }

        Device = null;
        return await EnrolAndConnectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs in and comes online. Returns the reason it did not, or null — so the window can offer
    /// to complete a two-factor sign-in (the returned value is "two-factor-required") rather than
    /// just reporting a failure.
    /// </summary>
    public async Task<string?> SignInAsync(
        string email, string password, string? twoFactorCode, CancellationToken cancellationToken = default)
    {
        _ = Api; // Ensure the client exists and is wired before signing in.
        var result = await _api!.LoginAsync(email, password, twoFactorCode, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // The sentinel string is returned only when the server asked for a second factor
            // without giving an error. Any error message is passed through instead.
            return result.TwoFactorRequired && result.Error is null
                ? "two-factor-required"
                : (result.Error ?? "Sign-in failed.");
        }

        _settings.RefreshToken = _api!.RefreshToken;
        _settings.Save();

        return await EnrolAndConnectAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task StartSignalingAsync(CancellationToken cancellationToken)
    {
        StatusChanged?.Invoke("Connecting to the server...");
        _signaling = new SignalingClient(_settings.ServerUrl, Device!.Id, () => _api?.AccessToken);
        WireSignalling();
        await ConnectSignallingAsync(cancellationToken).ConfigureAwait(false);
        await RefreshPolicyAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the signalling connection, tolerating a transient failure: the client keeps trying to
    /// reconnect on its own from then, so a first attempt that meets a reset handshake does not
    /// leave the device offline until a manual retry.
    /// </summary>
    private async Task ConnectSignallingAsync(CancellationToken cancellationToken)
    {
        if (_signaling is null)
        {
            return;
        }

        try
        {
            await _signaling.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or System.Net.WebSockets.WebSocketException or TimeoutException)
        {
            StatusChanged?.Invoke("Sunucuya ulaşılamadı, yeniden deneniyor...");
            // After a failed first attempt the signalling client keeps retrying on its own, and
            // the caller continues as if started.
            _signaling.KeepTrying();
        }
    }

    private void WireSignalling()
    {
        if (_signaling is null)
        {
            return;
        }

        _signaling.IncomingSession += offer => _ = HandleIncomingSessionAsync(offer);
        _signaling.SessionInvited += notice => SessionInvited?.Invoke(notice);
        _signaling.AnnouncementReceived += a => AnnouncementReceived?.Invoke(a);
        _signaling.AnnouncementWithdrawn += () => AnnouncementWithdrawn?.Invoke();
        _signaling.ReleasePublished += (channel, version) => ReleasePublished?.Invoke(channel, version);
        _signaling.SessionCancelled += (sessionId, reason) => _ = EndSessionFromServerAsync(sessionId, reason);
        _signaling.ForcedDisconnect += reason => StatusChanged?.Invoke(reason);
        _signaling.AccessBlocked += reason =>
        {
            // Unlike ApplyBlockState, a block pushed over signalling is announced every time, even
            // when the reason is unchanged.
            BlockedReason = reason;
            AccessBlocked?.Invoke(reason);
            StatusChanged?.Invoke(reason);
        };
        _signaling.AccessRestored += () =>
        {
            if (BlockedReason is null)
            {
                return;
            }

            BlockedReason = null;
            AccessBlocked?.Invoke(null);
            StatusChanged?.Invoke("Online");
        };
        _signaling.ConfigurationChanged += () => _ = RefreshPolicyAsync();
        _signaling.StateChanged += state =>
        {
            // After a reconnect the server may hold stale candidates, so a hosting machine reports
            // them again whenever the link comes back.
            var online = state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected;
            if (online && IsHosting)
            {
                // Report this machine's candidates afresh after a reconnect.
                _ = ReportCandidatesAsync(CancellationToken.None);
            }

            OnlineStateChanged?.Invoke(online);
            StatusChanged?.Invoke(online ? "Online" : state.ToString());
        };
    }

    /// <summary>Begins accepting incoming sessions.</summary>
    public async Task StartHostingAsync(CancellationToken cancellationToken = default)
    {
        if (IsHosting)
        {
            return;
        }

        // The TURN relay host is created only inside this branch. With direct connections
        // disallowed, hosting relies on the server-brokered relay in HandleIncomingSessionAsync
        // alone.
        if (_settings.AllowDirectConnections)
        {
            // Hosting still works without the direct listener — everything then goes via the relay —
            // so a bind failure is reported rather than propagated.
            try
            {
                _listener = new DirectTransportListener(_settings.DirectPort);
                _acceptLoop = AcceptDirectLoopAsync(_lifetime.Token);
            }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or IOException)
            {
                StatusChanged?.Invoke($"Direct connections unavailable ({ex.Message}); sessions will use the relay.");
            }

            _turn = new TurnRelayHost(FetchTurnServersAsync);
            _turn.CandidateChanged += () => _ = ReportCandidatesAsync(CancellationToken.None);
            _turn.PeerAccepted += stream => _ = RunHostSessionAsync(stream, _lifetime.Token);
            _turn.Status += message => StatusChanged?.Invoke(message);
            _turn.Start();
        }

        // IsHosting becomes true only after candidates have been reported, and a second call
        // returns early once it is set.
        await ReportCandidatesAsync(cancellationToken).ConfigureAwait(false);
        IsHosting = true;
        StatusChanged?.Invoke("Ready to accept connections.");
    }

    public async Task StopHostingAsync()
    {
        // Cleared first, so an offer arriving while the relay and listener are being torn down is
        // declined by HandleIncomingSessionAsync instead of accepted half-way.
        IsHosting = false;

        if (_turn is not null)
        {
            await _turn.DisposeAsync().ConfigureAwait(false);
            _turn = null;
        }

        if (_listener is not null)
        {
            await _listener.DisposeAsync().ConfigureAwait(false);
            _listener = null;
        }

        foreach (var session in _hostSessions.Values)
        {
            await session.EndAsync("Hosting was turned off.").ConfigureAwait(false);
        }

        StatusChanged?.Invoke("Not accepting connections.");
    }

    private async Task AcceptDirectLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener is not null)
        {
            var stream = await _listener.AcceptAsync(cancellationToken).ConfigureAwait(false);
            // A null stream from the listener ends the loop. Each accepted session is started
            // without awaiting it, so the next accept is not held up.
            if (stream is null)
            {
                return;
            }

            _ = RunHostSessionAsync(stream, cancellationToken);
        }
    }

    /// <summary>
    /// Whether to accept without asking, by the saved choice.
    /// </summary>
    private InteractiveAccessDecision ResolveInteractiveAccess() => _settings.InteractiveAccess switch
    {
        Client.InteractiveAccess.AlwaysAllow => InteractiveAccessDecision.Allow,
        Client.InteractiveAccess.AlwaysReject => InteractiveAccessDecision.Reject,
        Client.InteractiveAccess.OnlyWhenVisible =>
            IsWindowVisible?.Invoke() == true ? InteractiveAccessDecision.Ask : InteractiveAccessDecision.Reject,
        _ => InteractiveAccessDecision.Ask,
    };

    /// <summary>
    /// Whether this device's window is in front of the user, for the only-when-visible rule.
    /// Without it, that rule rejects every connection.
    /// </summary>
    public Func<bool>? IsWindowVisible { get; set; }

    private async Task HandleIncomingSessionAsync(IncomingSessionOffer offer)
    {
        if (!IsHosting)
        {
            // When not hosting, the offer is declined with no candidates, so the viewer is given
            // nothing to try.
            await _signaling!.AnswerSessionAsync(offer.SessionId, accepted: false,
                "This machine is not accepting connections.", Array.Empty<IceCandidate>()).ConfigureAwait(false);
            return;
        }

        // Permit the viewer's addresses before answering, so the relay is ready when the viewer
        // acts on the answer.
        if (_turn is not null)
        {
            await _turn.PermitAsync(offer.ViewerAddresses, _lifetime.Token).ConfigureAwait(false);
        }

        // The viewer presents this offer's ticket on whichever path it arrives.
        RememberOffer(offer);

        // Accepting hands back the candidates current at this moment: direct listener addresses
        // first, then the relay candidate if one is allocated.
        await _signaling!.AnswerSessionAsync(offer.SessionId, accepted: true, reason: null, CurrentCandidates()).ConfigureAwait(false);

        try
        {
            var peer = await TransportNegotiator.ConnectRelayAsHostAsync(
                offer.RelayUrl, offer.SessionTicket, _lifetime.Token).ConfigureAwait(false);
            await RunHostSessionAsync(peer.Stream, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Net.WebSockets.WebSocketException or OperationCanceledException)
        {
            // The viewer abandoning or the relay dropping.
        }
    }

    /// <summary>A signed ticket, or null if there is none or it does not verify.</summary>
    private SessionTicket? ReadTicket(string? encoded)
    {
        var key = _serverInfo?.TicketPublicKey;
        // A missing or empty key means no ticket can be verified, so null is returned for any
        // input.
        if (key is null or not { Length: > 0 })
        {
            return null;
        }

        try
        {
            return SessionTicket.Verify(encoded, Convert.FromBase64String(key));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a relayed session may go on: with the server's key we know, only a ticket the
    /// server signed for this pair of devices. Without one — an older server — the relay's own
    /// check stands alone. Until the server has described itself, nothing is authorised.
    /// </summary>
    private bool AuthorisesViewer(ViewerHello hello)
    {
        // Until the server has described itself there is no way to tell an old server from a
        // missing ticket key, so every viewer is refused.
        var info = _serverInfo;
        if (info is null)
        {
            return false;
        }

        var key = info.TicketPublicKey;
        // A server that publishes no ticket key leaves authorisation to the relay. Only a
        // published key makes the ticket check below apply.
        if (key is null or not { Length: > 0 })
        {
            return true;
        }

        try
        {
            var ticket = SessionTicket.Verify(hello.SessionTicket, Convert.FromBase64String(key));
            // The ticket must verify against the server's key and name a session offered to this
            // machine, this machine's identity key and the viewer's claimed key. A malformed base64
            // key or identity key lands in the FormatException branch and refuses.
            return ticket is not null
                && _offers.TryGetValue(hello.SessionTicket ?? string.Empty, out var offer)
                && ticket.Authorises(offer.SessionId, _identity.PublicKey, Convert.FromBase64String(hello.IdentityKey));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The server has called the session off, so this machine lets its end go too.
    /// </summary>
    private async Task EndSessionFromServerAsync(string sessionId, string reason)
    {
        var key = sessionId.Replace("-", string.Empty);

        // The server's session id is compared with dashes removed and case ignored. For example,
        // "ab-12-CD" and "AB12cd" are the same session. The matches are copied to a list before
        // any session is ended, so the loop does not walk a collection that changes while it
        // awaits.
        foreach (var session in _hostSessions.Values.Where(s => string.Equals(
            s.SessionId.Replace("-", string.Empty), key, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            await session.EndAsync(reason, true).ConfigureAwait(false);
        }

        // This lookup matches on the dash-free key because ConnectToAsync stores viewer sessions
        // that way. The dictionary ignores case, matching the host-side comparison above.
        if (_viewerSessions.TryRemove(key, out var viewer))
        {
            await viewer.EndAsync(reason, true).ConfigureAwait(false);
        }

        StatusChanged?.Invoke(reason);
    }

    private IceCandidate[] CurrentCandidates()
    {
        var quic = _listener?.GetLocalCandidates() ?? Array.Empty<IceCandidate>();
        var turn = _turn?.Candidate;
        var turnArray = turn is null ? Array.Empty<IceCandidate>() : [turn];

        // The direct candidates come first and the TURN candidate last. For example, two listener
        // addresses and one relay give three entries, with the relay at index 2.
        var candidates = new IceCandidate[quic.Length + turnArray.Length];
        quic.CopyTo(candidates.AsSpan(0));
        turnArray.CopyTo(candidates.AsSpan(quic.Length));
        return candidates;
    }

    /// <summary>Reports the current addresses so other devices can reach this one directly.</summary>
    private async Task ReportCandidatesAsync(CancellationToken cancellationToken)
    {
        if (_signaling is null)
        {
            return;
        }

        try
        {
            await _signaling.ReportCandidatesAsync(CurrentCandidates(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException or HttpRequestException)
        {
            // Next accepted session will try again.
        }
    }

    /// <summary>
    /// TURN credentials, fetched at the moment a candidate is needed, so the agent holds none of
    /// its own.
    /// </summary>
    private async Task<TurnCredential[]> FetchTurnServersAsync(CancellationToken cancellationToken)
    {
        var accessToken = _api?.AccessToken ?? _anonymous?.Current?.AccessToken;
        if (accessToken is null)
        {
            // With no token of either kind, no TURN credentials are requested, and an empty array
            // is returned.
            return [];
        }

        using var http = new HttpClient
        {
            BaseAddress = new Uri(_settings.ServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // A null body is returned as an empty array, so callers never receive null.
        return await http.GetFromJsonAsync<TurnCredential[]>("api/turn", EvnoNoJson.Options, cancellationToken)
                   .ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// The most a session may be allowed to do on this machine: what the local user agreed to,
    /// never exceeding what this device's settings and the administrator's policy allow.
    /// </summary>
    private SessionPermissions CapToSettings(SessionPermissions granted) => granted with
    {
        CaptureAudio = granted.CaptureAudio && (_settings.AudioEnabled && Policy.AllowAudio != false),
        ShareClipboard = granted.ShareClipboard && (_settings.ClipboardSyncEnabled && Policy.AllowClipboardSync != false),
        TransferFiles = granted.TransferFiles && (_settings.AllowFileManager && Policy.AllowFileManager != false),
        ControlInput = granted.ControlInput && Policy.AllowRemoteControl != false,
        AllowElevation = granted.AllowElevation && Policy.AllowElevation != false,
        AllowPowerActions = granted.AllowPowerActions && (_settings.AllowRemoteRestart && Policy.AllowPowerActions != false),
        AllowTcpTunnels = granted.AllowTcpTunnels && (_settings.AllowTcpTunnels && Policy.AllowTcpTunnels != false),
        RecordSession = granted.RecordSession && (_settings.AllowRemoteRecording && Policy.AllowRemoteRecording != false),
    };

    /// <summary>The user may allow a setting; an administrator may veto it.</summary>
    internal static bool Permitted(bool setting, bool? policy) => setting && policy != false;

    /// <summary>
    /// Asks the local user for consent and caps what they grant to what this machine allows.
    /// </summary>
    private async Task<SessionPermissions?> ConsentPromptAsync(
        IncomingConnection connection, CancellationToken token)
    {
        // This is only reached when ConsentPrompt has been set. A null answer refuses the
        // connection, and anything granted is capped before use.
        var granted = await ConsentPrompt!(connection, token).ConfigureAwait(false);
        return granted is null ? null : CapToSettings(granted);
    }

    private void RequestElevationRestart() => ElevationRestartRequested?.Invoke();
    private void RequestSwitchSides(string numericId, string name) => SwitchSidesRequested?.Invoke(numericId, name);
    private void RecordTunnelOpened(string target) => TunnelOpened?.Invoke(target);

    /// <summary>
    /// Connects, asking the server where the target is and falling back to the relay.
    /// </summary>
    public async Task<ViewerSession> ConnectToAsync(
        string targetDevice, string? unattendedPassword, IProgress<ConnectProgress>? progress, CancellationToken cancellationToken)
    {
        // An outgoing connection needs a server-side device id, either enrolled or anonymous. A
        // machine with neither throws before any progress is reported.
        var deviceId = Device?.Id ?? AnonymousDeviceId
            ?? throw new InvalidOperationException("Bu makine henüz sunucuya kayıtlı değil.");

        progress?.Report(new ConnectProgress(ConnectPhase.Resolving, "Asking the server where that device is..."));

        var connection = await ConnectViaServerAsync(targetDevice, deviceId, cancellationToken).ConfigureAwait(false);
        // A response without a session ticket is treated as a failure even when it reports
        // success, because the handshake cannot proceed without one.
        if (!connection.Success || connection.SessionTicket is null)
        {
            var message = connection.Error ?? (connection.TargetOnline ? "The connection was refused." : "That device is offline.");
            progress?.Report(new ConnectProgress(ConnectPhase.Failed, message));
            throw new InvalidOperationException(message);
        }

        progress?.Report(new ConnectProgress(ConnectPhase.Connecting, "Opening a connection..."));

        var transport = await TransportNegotiator.ConnectAsync(
            connection, connection.SessionTicket, _settings.AllowDirectConnections, cancellationToken).ConfigureAwait(false);

        // What the user is told describes how the picture is actually travelling.
        progress?.Report(new ConnectProgress(ConnectPhase.Authenticating,
            transport.Mode switch
            {
                TransportMode.Direct => $"Connected directly to {transport.Description}; verifying identity...",
                TransportMode.Turn => $"Connected through {transport.Description}; verifying identity...",
                _ => "Connected through the relay; verifying identity...",
            }));
        var channel = new FrameChannel(transport.Stream, true);
        var session = new ViewerSession(channel, transport.Mode)
        {
            ShareClipboardFiles = _settings.ClipboardFilesEnabled,
            DownloadDirectory = _settings.ResolveDownloadDirectory(),
        };
        try
        {
            // The identity key the server reported for the target, which the handshake must match.
            var expectedKey = connection.TargetIdentityKey is { } encoded ? Convert.FromBase64String(encoded) : null;

            var handshake = await SessionHandshake.PerformAsViewerAsync(
                channel, _identity, ResolveCallerName(),
                _api?.Profile?.Email,
                connection.SessionTicket, expectedKey,
                cancellationToken).ConfigureAwait(false);

            // Send the stored unattended password, if any; otherwise ask for one.
            var wantsPassword = handshake.Challenge.AcceptedMethods.Contains(AuthMethod.SessionPassword);
            var password = unattendedPassword;
            var asked = false;
            if (wantsPassword && string.IsNullOrEmpty(password) && PasswordPrompt is not null)
            {
                password = await PasswordPrompt(new PasswordRequest(handshake.HostDisplayName, targetDevice, false), cancellationToken).ConfigureAwait(false);
                asked = true;
            }

            var failure = await session.AuthenticateAsync(
                handshake.Challenge, password, handshake.ViewerEphemeralKey, handshake.HostEphemeralKey, cancellationToken).ConfigureAwait(false);

            // This loop runs at most once, because each pass either breaks or returns. It is entered
            // only when a non-empty password was actually sent and refused. A retry starts a whole new
            // connection through the server, with a new ticket and handshake, rather than
            // re-authenticating on this channel, which has just been disposed.
            while (failure is not null && wantsPassword && PasswordPrompt is not null && !string.IsNullOrEmpty(password))
            {
                await session.DisposeAsync().ConfigureAwait(false);

                var retry = await PasswordPrompt(new PasswordRequest(handshake.HostDisplayName, targetDevice, Retry: true), cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(retry))
                {
                    break;
                }

                // The retried password is the one that got in, unless a later retry's was.
                var joined = await ConnectToAsync(targetDevice, retry, progress, cancellationToken).ConfigureAwait(false);
                joined.PasswordUsed ??= retry;
                return joined;
            }

            if (failure is not null)
            {
                progress?.Report(new ConnectProgress(ConnectPhase.Failed, failure));
                throw new InvalidOperationException(failure);
            }

            // Remembered only when the user typed it in just now.
            session.PasswordUsed = asked ? password : null;

            progress?.Report(new ConnectProgress(ConnectPhase.Connected, $"Connected to {handshake.HostDisplayName}."));

            // Keyed by the session id without dashes, as it is matched when the server calls the
            // session off.
            if (_signaling is { } signaling && connection.SessionId is { } sessionId)
            {
                // The key is the session id with dashes removed, so EndSessionFromServerAsync can find
                // this session. The entry removes itself when the session ends.
                var key = sessionId.Replace("-", string.Empty);
                _viewerSessions[key] = session;
                // The server records the end too, so the history has its duration. Only an end one side
                // said: the server passes it on to the host, which lets a viewer whose link went without
                // a word back in unasked only while it sees that link as lost.
                session.Ended += reason =>
                {
                    _viewerSessions.TryRemove(key, out _);
                    if (session.EndKind is not (SessionEndKind.Unknown or SessionEndKind.ConnectionLost))
                    {
                        _ = signaling.EndSessionAsync(sessionId, reason ?? "The session ended.", CancellationToken.None);
                    }
                };

                var mode = transport.Mode == TransportMode.Direct ? "direct-tcp" : transport.Mode == TransportMode.Turn ? "turn" : "relay";
                // An opening report with zero bytes records the transport mode as soon as the session
                // is up.
                _ = signaling.ReportSessionStatsAsync(connection.SessionId, 0, 0, mode, CancellationToken.None);

                // A relayed connection is counted by the relay itself; the others are reported from
                // here while they stay open.
                if (transport.Mode != TransportMode.Relay)
                {
                    _ = ReportTrafficAsync(connection.SessionId, session, mode);
                }
            }

            return session;
        }
        catch
        {
            // A cancelled or failed connect closes what it opened, so the host sees the viewer go.
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Keeps the server's record of a connection up to date for as long as the session is open.
    ///
    /// Without it the account's volume is only counted when the session closes; a connection that
    /// stays up is never charged, so the quota measures what happened to be recorded rather than
    /// what was moved.
    /// </summary>
    private async Task ReportTrafficAsync(string sessionId, ViewerSession session, string mode)
    {
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Ended += _ => ended.TrySetResult();

        var finished = false;
        while (!finished)
        {
            // A delay cancelled by the lifetime token completes WhenAny without throwing, so
            // shutdown drops to the lifetime check below instead of escaping as an exception. When
            // the session ends, one last report is still sent before the loop stops.
            finished = await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token))
                .ConfigureAwait(false) == ended.Task;

            if (_signaling is null || _lifetime.IsCancellationRequested)
            {
                return;
            }

            // The reported figure is the running total in both directions, not the amount since
            // the last report. For example, 3 MB received and 1 MB sent gives 4 MB, and every
            // later report is at least that.
            var moved = session.Statistics.BytesReceived + session.Statistics.BytesSent;
            await _signaling.ReportSessionStatsAsync(sessionId, moved, 0, mode, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    private async Task<ConnectResponse> ConnectViaServerAsync(string targetDevice, string sourceDeviceId, CancellationToken cancellationToken)
    {
        // Registered account: connect through it.
        if (_api?.AccessToken is not null)
        {
            return await _api.ConnectAsync(targetDevice, sourceDeviceId, cancellationToken).ConfigureAwait(false);
        }

        // Anonymous device: connect with the anonymous token. The response shape matches
        // ConnectResponse.
        var accessToken = _anonymous?.Current?.AccessToken ?? _api?.AccessToken;
        if (accessToken is null)
        {
            return new ConnectResponse { Success = false, Error = "Bu makine sunucuya kayıtlı değil. Bağlanmak için giriş yapın." };
        }

        using var http = new HttpClient { BaseAddress = new Uri(_settings.ServerUrl.TrimEnd('/') + "/") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.PostAsJsonAsync("api/connect",
            new { targetDeviceId = targetDevice, sourceDeviceId, sourcePublicIp = Diagnostics.MachineInventory.PublicIpAddress },
            EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);

        // When the body is not a ConnectResponse, the server's error text is read from the same
        // response instead.
        return await EvnoNoApiClient.ReadOrNullAsync<ConnectResponse>(response, cancellationToken).ConfigureAwait(false)
            ?? new ConnectResponse { Success = false, Error = await EvnoNoApiClient.ReadErrorAsync(response, cancellationToken).ConfigureAwait(false) };
    }

    public async ValueTask DisposeAsync()
    {
        // The lifetime token is cancelled first, so the accept loop, the address probe and traffic
        // reporting stop before hosting is torn down.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await StopHostingAsync().ConfigureAwait(false);

        if (_signaling is not null)
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
        }

        _api?.Dispose();
        _anonymous?.Dispose();
        _lifetime.Dispose();
    }
}
