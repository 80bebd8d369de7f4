// Anonymous registration, as the server serves it:
//
//   POST {ServerUrl}/api/anonymous/register      (no bearer)
//   request  {"identityKey": base64 Ed25519 public key, "challenge": base64, "signature": base64,
//             "machineName", "platform", "osVersion", "appVersion"}
//   200      {"deviceId", "numericId", "accessToken", "accessTokenExpiresAt", "blocked", "blockedReason"}
//   4xx      {"error": text shown to the user, "blocked": true when this machine is blocked}
//
// Calling it again with the same identity key returns the same device and a fresh token, which is
// also how the token is renewed.
using System.Net.Http.Json;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Security;

namespace EvnoNo.Agent.Client;

/// <summary>A device registered without an account, with the token that lets it use the server.</summary>
public sealed record AnonymousRegistration
{
    public required string DeviceId { get; init; }
    public required string NumericId { get; init; }
    public required string AccessToken { get; init; }
    public DateTimeOffset AccessTokenExpiresAt { get; init; }
    public bool Blocked { get; init; }
    public string? BlockedReason { get; init; }
}

/// <summary>
/// Enrols this machine with the server without an account and keeps its access token fresh.
/// </summary>
public sealed class AnonymousClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly DeviceIdentity _identity;
    private readonly CancellationTokenSource _lifetime = new();
    private Timer? _renewal;

    public AnonymousClient(string serverUrl, DeviceIdentity identity)
    {
        _identity = identity;
        _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>The last successful registration, whose token other calls carry; null before one.</summary>
    public AnonymousRegistration? Current { get; private set; }

    /// <summary>Why the last registration was refused, as the server put it.</summary>
    public string? LastError { get; private set; }

    /// <summary>Whether the last refusal was because this machine is blocked.</summary>
    public bool LastRefusalWasBlock { get; private set; }

    /// <summary>
    /// Registers (or re-registers) this machine. Null when the server refused; a server that cannot
    /// be reached throws.
    /// </summary>
    public async Task<AnonymousRegistration?> RegisterAsync(string displayName, string platform, CancellationToken cancellationToken)
    {
        var (challenge, signature) = _identity.ProveKey();
        using var response = await _http.PostAsJsonAsync("api/anonymous/register", new
        {
            identityKey = Convert.ToBase64String(_identity.PublicKey),
            challenge,
            signature,
            machineName = displayName,
            platform,
            osVersion = Environment.OSVersion.VersionString,
            appVersion = AppVersion.Current,
        }, EvnoNoJson.Options, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var refusal = await EvnoNoApiClient.ReadOrNullAsync<Refusal>(response, cancellationToken).ConfigureAwait(false);
            LastError = refusal?.Error ?? await EvnoNoApiClient.ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            LastRefusalWasBlock = refusal?.Blocked == true;
            return null;
        }

        var registration = await EvnoNoApiClient.ReadOrNullAsync<AnonymousRegistration>(response, cancellationToken).ConfigureAwait(false);
        if (registration is null)
        {
            LastError = "The server's answer could not be read.";
            LastRefusalWasBlock = false;
            return null;
        }

        LastError = null;
        LastRefusalWasBlock = false;
        Current = registration;
        ScheduleRenewal(registration, displayName, platform);
        return registration;
    }

    /// <summary>Registers again when four fifths of the token's life have passed.</summary>
    private void ScheduleRenewal(AnonymousRegistration registration, string displayName, string platform)
    {
        var life = registration.AccessTokenExpiresAt - DateTimeOffset.UtcNow;
        if (life <= TimeSpan.Zero)
        {
            return;
        }

        var due = TimeSpan.FromTicks(Math.Min(life.Ticks * 4 / 5, TimeSpan.FromDays(1).Ticks));
        _renewal?.Dispose();
        _renewal = new Timer(state => _ = RenewAsync(displayName, platform), null, due, Timeout.InfiniteTimeSpan);
    }

    private async Task RenewAsync(string displayName, string platform)
    {
        try
        {
            await RegisterAsync(displayName, platform, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
            // The next inventory report or restart registers again.
        }
    }

    private sealed record Refusal(string? Error, bool Blocked);

    public void Dispose()
    {
        _lifetime.Cancel();
        _renewal?.Dispose();
        _http.Dispose();
        _lifetime.Dispose();
    }
}
