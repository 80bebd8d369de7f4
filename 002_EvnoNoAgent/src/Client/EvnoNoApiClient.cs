using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EvnoNo.Agent.Diagnostics;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.Agent.Client;

/// <summary>
/// Strongly-typed client for the EvnoNo server API, with built-in automatic token refresh.
///
/// Key behaviours:
/// <list type="bullet">
///   <item>An unauthorized response triggers a single refresh of the token pair followed by a transparent
///         retry of the original request, serialized through a gate so concurrent requests don't race
///         to refresh. Refresh tokens are single-use; if a refresh fails, <see cref="SessionExpired"/> fires.</item>
///   <item>Tokens are exposed so <see cref="SessionStore"/> can persist the refresh token between runs.</item>
/// </list>
/// </summary>
public sealed class EvnoNoApiClient : IDisposable
{
    /// <summary>
    /// Fallback bearer-token provider, e.g. the local domain-agent service's pipe when a fresh
    /// install's UI has no session of its own yet. Only consulted until the UI owns one.
    /// </summary>
    public Func<string?>? FallbackTokenProvider { get; set; }

    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public EvnoNoApiClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        // Refresh and retry each get their own 30-second budget, so one call can take about 90
        // seconds in the worst case.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public string BaseUrl => _http.BaseAddress!.ToString().TrimEnd('/');

    /// <summary>The absolute address of a server path, for callers that fetch it themselves.</summary>
    public string BuildUrl(string path) => BaseUrl + "/" + path.TrimStart('/');

    public string? AccessToken { get; private set; }

    private string? _refreshToken;
    public string? RefreshToken
    {
        get => _refreshToken;
        private set
        {
            // The event fires only on a real change. Setting the same token twice does not rewrite
            // the store.
            if (_refreshToken == value)
            {
                return;
            }

            _refreshToken = value;
            RefreshTokenChanged?.Invoke(value);
        }
    }

    /// <summary>Raised whenever the rotated refresh token changes, so the secret store can follow.</summary>
    public event Action<string?>? RefreshTokenChanged;

    public AccountProfile? Profile { get; private set; }
    public bool IsSignedIn => AccessToken != null;

    /// <summary>
    /// Raised when the refresh token has been rejected — or no longer exists at all (deleted
    /// account, expired token, or a server identity swap) — after which the user must sign in again.
    /// </summary>
    public event Action? SessionExpired;

    /// <summary>
    /// True after a refresh attempt that failed purely because the server couldn't be reached
    /// (transport error, timeout, 5xx) rather than because the token was rejected. Callers only
    /// treat the session as dead when the token itself is gone — a server outage must not be
    /// mistaken for a deleted account and discard the refresh token. Meaningful right after
    /// <see cref="TryRefreshAsync"/> returns false.
    /// </summary>
    public bool LastRefreshWasUnreachable { get; private set; }

    /// <summary>
    /// The server's own description — name, version, feature flags. Null when it can't be reached
    /// or predates <c>/api/server/info</c>; callers should degrade to "can't tell", not an error.
    /// </summary>
    public async Task<ServerInfo?> GetServerInfoAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _http.GetFromJsonAsync<ServerInfo>("api/server/info", EvnoNoJson.Options, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
            return null;
        }
    }

    public async Task<LoginResponse> LoginAsync(string email, string password, string? twoFactorCode, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/auth/login",
            new LoginRequest { Email = email, Password = password, TwoFactorCode = twoFactorCode },
            EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);
        var result = await ReadLoginAsync(response, cancellationToken).ConfigureAwait(false);
        ApplyTokens(result);
        return result;
    }

    public async Task<LoginResponse> RegisterAsync(string email, string password, string? displayName, string inviteCode, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/auth/register",
            new RegisterRequest { Email = email, Password = password, DisplayName = displayName, InviteCode = inviteCode },
            EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);
        var result = await ReadLoginAsync(response, cancellationToken).ConfigureAwait(false);
        ApplyTokens(result);
        return result;
    }

    /// <summary>Restores a session from a persisted refresh token.</summary>
    public async Task<bool> RestoreSessionAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // The persisted token is set before refreshing because TryRefreshAsync reads it from the
        // property. This also raises RefreshTokenChanged once for the restored value.
        RefreshToken = refreshToken;
        if (!await TryRefreshAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // The session counts as restored only if the profile also loads. A refresh that succeeds
        // but a failed "me" call still returns false, even though the new tokens have already been
        // applied.
        Profile = await GetAsync<AccountProfile>("api/auth/me", cancellationToken).ConfigureAwait(false);
        return Profile != null;
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (RefreshToken != null)
        {
            try
            {
                // The logout request goes through the refresh-and-retry path, so an expired access
                // token can still revoke the refresh token. The body is built per attempt, so the
                // retry names the refresh token that the refresh just issued, not the spent one.
                await SendContentAsync(HttpMethod.Post, "api/auth/logout",
                    () => JsonContent.Create(new RefreshRequest { RefreshToken = RefreshToken }, options: EvnoNoJson.Options),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or SessionExpiredException or TaskCanceledException)
            {
                // Logging out is best-effort; local state is cleared regardless.
            }
        }

        // Local state is cleared even when the server call failed. Setting RefreshToken to null
        // raises RefreshTokenChanged(null), so the store forgets it.
        AccessToken = null;
        RefreshToken = null;
        Profile = null;
    }

    public Task<DeviceSummary> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken cancellationToken = default)
        => PostAsync<RegisterDeviceRequest, DeviceSummary>("api/devices/register", request, cancellationToken);

    /// <summary>
    /// Requests an email reset link. Returns null once the server has accepted the request — it
    /// answers 202 either way — or a human-readable error when the request never got through.
    /// </summary>
    public async Task<string?> ForgotPasswordAsync(string email, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await SendAsync(HttpMethod.Post, "api/auth/forgot-password",
                new { email }, cancellationToken).ConfigureAwait(false);
            // Any success code, 202 included, means the request was accepted. The server's answer
            // does not say whether the address exists.
            return response.IsSuccessStatusCode ? null : await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // The user-facing text is prefixed to the transport error's own message.
            return "Sunucuya ulaşılamadı: " + exception.Message;
        }
    }

    public async Task<DeviceSummary[]> GetDevicesAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        // The search text is escaped so characters like & or # cannot break the query string. An
        // empty or whitespace search lists everything.
        var path = string.IsNullOrWhiteSpace(search) ? "api/devices" : $"api/devices?search={Uri.EscapeDataString(search)}";
        // A failed or empty response becomes an empty array, so callers never get null.
        return await GetAsync<DeviceSummary[]>(path, cancellationToken).ConfigureAwait(false) ?? [];
    }

    /// <summary>Renames a device. The name is what the address book, tiles and connect flow show.</summary>
    public Task<DeviceSummary> UpdateDeviceAsync(string deviceId, UpdateDeviceRequest request, CancellationToken cancellationToken = default)
        => SendAsync<UpdateDeviceRequest, DeviceSummary>(HttpMethod.Patch, $"api/devices/{deviceId}", request, cancellationToken);

    /// <summary>Removes a device from the workspace. Returns whether the server accepted it.</summary>
    public async Task<bool> DeleteDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync<object?>(HttpMethod.Delete, $"api/devices/{deviceId}", null, cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Runs the normal EvnoNo-account connection gate for a target device.
    /// </summary>
    public async Task<ConnectResponse> ConnectAsync(string targetDevice, string? sourceDeviceId, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, "api/connect",
            new ConnectRequest
            {
                TargetDevice = targetDevice,
                SourceDeviceId = sourceDeviceId,
                PublicAddress = MachineInventory.PublicIpAddress
            },
            cancellationToken).ConfigureAwait(false);

        // If the body cannot be parsed, the server's error text is read from the same response as
        // a fallback. Because the first read already buffered the content, it can be read a second
        // time.
        return await ReadOrNullAsync<ConnectResponse>(response, cancellationToken).ConfigureAwait(false)
            ?? new ConnectResponse { Success = false, Error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false) };
    }

    /// <summary>
    /// Asks the server to invite an online device to a session. The result is the state at
    /// attempt time, not the user's eventual answer.
    /// </summary>
    public async Task<SessionInvitationResponse> InviteAsync(SessionInvitationRequest request, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, "api/connect/invite", request, cancellationToken).ConfigureAwait(false);
        return await ReadOrNullAsync<SessionInvitationResponse>(response, cancellationToken).ConfigureAwait(false)
            ?? new SessionInvitationResponse { Success = false, Error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false) };
    }

    public async Task<PagedResult<SessionRecord>?> GetSessionsAsync(int page = 1, int pageSize = 50, CancellationToken cancellationToken = default)
        => await GetAsync<PagedResult<SessionRecord>>($"api/sessions?page={page}&pageSize={pageSize}", cancellationToken).ConfigureAwait(false);

    public async Task<AccountProfile?> UpdateProfileAsync(UpdateProfileRequest request, CancellationToken cancellationToken = default)
    {
        var updated = await SendAsync<UpdateProfileRequest, AccountProfile>(
            HttpMethod.Patch, "api/auth/me", request, cancellationToken).ConfigureAwait(false);
        // A null result keeps the cached Profile rather than wiping it.
        if (updated != null)
        {
            Profile = updated;
        }
        return updated;
    }

    /// <summary>Uploads a new profile picture from a local file. The server re-encodes it as PNG.</summary>
    public async Task<AccountProfile?> UploadAvatarAsync(string path, CancellationToken cancellationToken = default)
    {
        using var response = await SendContentAsync(HttpMethod.Post, "api/auth/me/avatar", () =>
        {
            var content = new MultipartFormDataContent();
            var file = new StreamContent(File.OpenRead(path));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(file, "file", Path.GetFileName(path));
            return content;
        }, cancellationToken).ConfigureAwait(false);

        // Unlike GetAsync, a failure here throws and carries the server's message.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false),
                null, response.StatusCode);
        }

        // Reading happens before the using block ends. The response must not be disposed before
        // its body is deserialized.
        var updated = await response.Content.ReadFromJsonAsync<AccountProfile>(EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);
        if (updated != null)
        {
            Profile = updated;
        }
        return updated;
    }

    public async Task<AccountProfile?> RemoveAvatarAsync(CancellationToken cancellationToken = default)
    {
        var updated = await SendAsync<object?, AccountProfile>(
            HttpMethod.Delete, "api/auth/me/avatar", null, cancellationToken).ConfigureAwait(false);
        if (updated != null)
        {
            Profile = updated;
        }
        return updated;
    }

    /// <summary>
    /// Throws <see cref="HttpRequestException"/> carrying the server's own message on failure
    /// (e.g. “Current password is incorrect.”), so the dialog can show something actionable.
    /// </summary>
    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync<ChangePasswordRequest>(HttpMethod.Post, "api/auth/change-password",
            new ChangePasswordRequest { CurrentPassword = currentPassword, NewPassword = newPassword },
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false),
                null, response.StatusCode);
        }
    }

    public async Task<WorkspaceSummary[]> GetWorkspacesAsync(CancellationToken cancellationToken = default)
        => await GetAsync<WorkspaceSummary[]>("api/workspaces", cancellationToken).ConfigureAwait(false) ?? [];

    /// <summary>Creates a workspace owned by the current user and switches into it.</summary>
    public async Task<LoginResponse> CreateWorkspaceAsync(string name, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync<CreateWorkspaceRequest>(HttpMethod.Post, "api/workspaces",
            new CreateWorkspaceRequest { Name = name }, cancellationToken).ConfigureAwait(false);
        // A workspace create or switch returns a new token pair scoped to that workspace.
        // ApplyTokens adopts it, so every later call acts in that workspace.
        var result = await ReadLoginAsync(response, cancellationToken).ConfigureAwait(false);
        ApplyTokens(result);
        return result;
    }

    /// <summary>Switches into a workspace and adopts its token pair.</summary>
    public async Task<LoginResponse> SwitchWorkspaceAsync(string workspaceId, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync<object?>(HttpMethod.Post, $"api/workspaces/{workspaceId}/switch", null, cancellationToken)
            .ConfigureAwait(false);
        var result = await ReadLoginAsync(response, cancellationToken).ConfigureAwait(false);
        ApplyTokens(result);
        return result;
    }

    /// <summary>
    /// Asks whether a newer agent is available. Null when the server can't be reached — callers
    /// should treat that as "don't know" rather than "up to date", so a server outage never looks
    /// like a clean bill of health.
    /// </summary>
    public async Task<UpdateCheckResponse?> CheckForUpdateAsync(
        string version, string channel = "stable", CancellationToken cancellationToken = default)
    {
        var path = $"api/updates/check?version={Uri.EscapeDataString(version)}&channel={Uri.EscapeDataString(channel)}";
        try
        {
            return await GetAsync<UpdateCheckResponse>(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    public async Task<Announcement?> GetCurrentAnnouncementAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await GetAsync<Announcement>("api/announcements/current", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or SessionExpiredException or TaskCanceledException)
        {
            return null;
        }
    }

    public async Task<InvitationSummary[]> GetInvitationsAsync(CancellationToken cancellationToken = default)
        => await GetAsync<InvitationSummary[]>("api/invitations", cancellationToken).ConfigureAwait(false) ?? [];

    public Task<InvitationSummary> CreateInvitationAsync(CreateInvitationRequest request, CancellationToken cancellationToken = default)
        => PostAsync<CreateInvitationRequest, InvitationSummary>("api/invitations", request, cancellationToken);

    /// <summary>Re-sends a pending invite's email — the folder-side counterpart to issuing one.</summary>
    public Task<InvitationSummary> ResendInvitationAsync(Guid id, CancellationToken cancellationToken = default)
        => PostAsync<object?, InvitationSummary>($"api/invitations/{id}/resend", null, cancellationToken);

    /// <summary>Cancels a pending invite. Returns whether the server accepted it.</summary>
    public async Task<bool> RevokeInvitationAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync<object?>(HttpMethod.Delete, $"api/invitations/{id}", null, cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Notifications for the folder this agent's account is signed into — open invites, and any
    /// board/system broadcast the server targets at it. Newest first.
    /// </summary>
    public async Task<NotificationItem[]> GetNotificationsAsync(int limit = 50, CancellationToken cancellationToken = default)
        => await GetAsync<NotificationItem[]>($"api/notifications?limit={limit}", cancellationToken).ConfigureAwait(false) ?? [];

    /// <summary>Matches the web app's <c>{ Kind, Severity, Title, Body, Link, CreatedAt, IsRead }</c> shape.</summary>
    public sealed record NotificationItem(
        long Id,
        string Kind,
        string? Severity,
        string? Title,
        string? Body,
        string? Link,
        DateTimeOffset CreatedAt,
        bool IsRead);

    public async Task<int> GetUnreadCountAsync(CancellationToken cancellationToken = default)
    {
        var result = await GetAsync<UnreadCount>("api/notifications/unread-count", cancellationToken).ConfigureAwait(false);
        // A failed or empty response counts as zero unread.
        return result?.Count ?? 0;
    }

    public Task MarkNotificationReadAsync(long id, CancellationToken cancellationToken = default)
        => SendAsync<object?>(HttpMethod.Post, $"api/notifications/{id}/read", null, cancellationToken);

    public Task MarkAllNotificationsReadAsync(CancellationToken cancellationToken = default)
        => SendAsync<object?>(HttpMethod.Post, "api/notifications/read-all", null, cancellationToken);

    private sealed record UnreadCount(int Count);

    private async Task<LoginResponse> ReadLoginAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // An empty or unparseable body is turned into a failed LoginResponse that carries the
        // status code, so callers always get a result object.
        return await ReadOrNullAsync<LoginResponse>(response, cancellationToken).ConfigureAwait(false)
               ?? new LoginResponse { Success = false, Error = $"The server responded with {(int)response.StatusCode}." };
    }

    private void ApplyTokens(LoginResponse? result)
    {
        // Tokens are applied only on success and only when the pair is present. A failed login
        // leaves the current session untouched.
        if (result is { Success: true, Tokens: { } tokens })
        {
            AccessToken = tokens.AccessToken;
            RefreshToken = tokens.RefreshToken;
            // If the response has no profile, the existing one is kept.
            Profile = result.Profile ?? Profile;
        }
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        var response = await SendAsync<object?>(HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false);
        // A non-success status returns default without throwing, so callers cannot tell a 404 from
        // an empty result.
        if (!response.IsSuccessStatusCode)
        {
            return default;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A blank body, such as a 204, returns default instead of failing in the deserializer.
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, EvnoNoJson.Options);
    }

    private async Task<TResult?> PostAsync<TBody, TResult>(string path, TBody body, CancellationToken cancellationToken)
        => await SendAsync<TBody, TResult>(HttpMethod.Post, path, body, cancellationToken).ConfigureAwait(false);

    private async Task<TResult?> SendAsync<TBody, TResult>(HttpMethod method, string path, TBody body, CancellationToken cancellationToken)
    {
        var response = await SendAsync(method, path, body, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The typed overload throws on any non-success status, and the exception carries the
            // server's message and status code.
            throw new HttpRequestException(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false), null, response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<TResult>(EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync<TBody>(HttpMethod method, string path, TBody? body, CancellationToken cancellationToken)
    {
        var response = await SendOnceAsync(method, path, body, cancellationToken).ConfigureAwait(false);
        // Only a 401 with a refresh token in hand leads to a refresh. Every other status,
        // including 403, goes back to the caller unchanged, and so does a 401 when there is
        // nothing to refresh with.
        if (response.StatusCode != HttpStatusCode.Unauthorized || RefreshToken == null)
        {
            return response;
        }

        // The first response is disposed before the refresh so its connection is freed. Nothing
        // may read it after this point.
        response.Dispose();
        // A refresh that fails, whether the token was rejected or the server was unreachable,
        // raises SessionExpired here and throws. Callers that need to tell the two apart check
        // LastRefreshWasUnreachable.
        if (!await TryRefreshAsync(cancellationToken).ConfigureAwait(false))
        {
            SessionExpired?.Invoke();
            throw new SessionExpiredException("Your session has expired. Sign in again.");
        }

        // The request is retried exactly once with the new access token. A second 401 goes back to
        // the caller as is, so a request can never loop through refreshes.
        return await SendOnceAsync(method, path, body, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Like <see cref="SendAsync{TBody}"/> but builds fresh content per attempt — multipart bodies can't
    /// be re-sent once an attempt has consumed them, so the 401-refresh retry would otherwise fail.
    /// </summary>
    private async Task<HttpResponseMessage> SendContentAsync(
        HttpMethod method, string path, Func<HttpContent> content, CancellationToken cancellationToken)
    {
        async Task<HttpResponseMessage> SendOnceAsync()
        {
            // Disposing the request also disposes the content built for this attempt, which
            // includes the file stream opened by the factory.
            using var request = new HttpRequestMessage(method, path);
            // The factory runs on every attempt, so the retry after a refresh gets a fresh stream
            // instead of one the first attempt already consumed.
            request.Content = content();
            // The fallback provider is called only while this client has no access token of its
            // own. Once a token exists, the provider is never invoked.
            if (AccessToken == null && FallbackTokenProvider?.Invoke() is { } fallback)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fallback);
            }
            else if (AccessToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            }
            return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var response = await SendOnceAsync().ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || RefreshToken == null)
        {
            return response;
        }

        response.Dispose();
        if (!await TryRefreshAsync(cancellationToken).ConfigureAwait(false))
        {
            SessionExpired?.Invoke();
            throw new SessionExpiredException("Your session has expired. Sign in again.");
        }

        return await SendOnceAsync().ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendOnceAsync<TBody>(HttpMethod method, string path, TBody? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        // Prefer our own session's token; the fallback provider is only consulted while we have none.
        if (AccessToken == null && FallbackTokenProvider?.Invoke() is { } fallback)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fallback);
        }
        else if (AccessToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }
        // A null body sends no content at all, which is what GET and body-less DELETE or POST
        // calls rely on.
        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: EvnoNoJson.Options);
        }

        return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Exchanges the refresh token for a new pair. Serialized through a gate so only one caller
    /// does this at a time — refresh tokens are single-use, and a network timeout doesn't tell
    /// us whether the server saw the request; it usually did.
    /// </summary>
    private async Task<bool> TryRefreshAsync(CancellationToken cancellationToken)
    {
        if (RefreshToken == null)
        {
            return false;
        }

        // The gate is taken only after the null check, so a missing token returns without waiting.
        // The cancellation token is honoured while waiting, and a cancelled wait throws before the
        // try block, so Release is never called for a gate that was not taken.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The flag is reset inside the gate so each attempt reports only its own outcome. Without
        // the reset, an earlier outage could make a later rejection look like one.
        LastRefreshWasUnreachable = false;
        try
        {
            var response = await _http.PostAsJsonAsync("api/auth/refresh",
                new RefreshRequest { RefreshToken = RefreshToken },
                EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Only 5xx counts as unreachable. A 4xx means the token itself was refused, so the
                // flag stays false and callers may drop the session.
                LastRefreshWasUnreachable = (int)response.StatusCode >= 500;
                return false;
            }

            var result = await response.Content.ReadFromJsonAsync<LoginResponse>(EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);
            // A success status with a missing or unsuccessful body still counts as a failed
            // refresh. The flag stays false here because the server did answer.
            if (result is not { Success: true, Tokens: { } tokens })
            {
                return false;
            }

            // Both tokens are replaced together. The old refresh token is single-use and must not
            // be sent again once the server has rotated it.
            AccessToken = tokens.AccessToken;
            // Going through the property setter raises RefreshTokenChanged, so the stored secret
            // follows each rotation.
            RefreshToken = tokens.RefreshToken;
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
            // Couldn't reach the server (or got back something unparseable): a transient failure.
            // Flag it so the UI doesn't force a sign-out over what is usually nothing more than
            // a brief server blip.
            LastRefreshWasUnreachable = true;
            return false;
        }
        finally
        {
            // Release sits in finally so a throw or an early return never leaves the gate held. A
            // held gate would block every later refresh.
            _refreshGate.Release();
        }
    }

    internal static async Task<T?> ReadOrNullAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A blank body returns null, and a JSON or read error also returns null. Callers treat
            // any null as "use the error path".
            return string.IsNullOrWhiteSpace(body) ? null : EvnoNoJson.Deserialize<T>(body);
        }
        catch (Exception exception) when (exception is JsonException or HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    internal static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var error = EvnoNoJson.Deserialize<ErrorBody>(body);
            // Error is preferred over Detail. When neither field is present, the message falls
            // back to the numeric status, for example "The server responded with 404.".
            return error?.Error ?? error?.Detail ?? $"The server responded with {(int)response.StatusCode}.";
        }
        catch (Exception exception) when (exception is JsonException or HttpRequestException or TaskCanceledException)
        {
            // An unparseable error body falls back to the status code, so this method never throws
            // for a bad body.
            return $"The server responded with {(int)response.StatusCode}.";
        }
    }

    private sealed record ErrorBody(string? Error, string? Detail);

    public void Dispose()
    {
        // The semaphore is disposed last. A refresh that is still in flight would fail on Release
        // after this point.
        _http.Dispose();
        _refreshGate.Dispose();
    }
}
