using System.Net;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Turn;

namespace EvnoNo.Agent.Transport;

/// <summary>
/// Ajanın ömrü boyunca bir TURN sunucusunda TCP kirası tutar. Sunucu listesi
/// verilen geri çağrıdan alınır ve sırayla denenir; ilk başarılı kira kullanılır.
/// Kira kaybolunca bırakılır ve kısa bir beklemeden sonra yeniden kiralanır.
/// Başarısız turlarda bekleme süresi 5 s'den 300 s'ye kadar ikiye katlanır.
/// </summary>
public sealed class TurnRelayHost : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<TurnCredential[]>> _fetchServers;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _changed = new(0);
    private TurnTcpAllocation? _allocation;
    private Task? _loop;

    public TurnRelayHost(Func<CancellationToken, Task<TurnCredential[]>> fetchServers) =>
        _fetchServers = fetchServers;

    /// <summary>Kiralanmış geçici pay; yoksa null.</summary>
    public IceCandidate? Candidate { get; private set; }

    /// <summary>Geçici pay yaşam döngüsü değişti (görünür/gitti) — bağlantı sahibi
    /// yeniden yayımlasın.</summary>
    public event Action? CandidateChanged;

    /// <summary>Peer TURN üzerinden geldi ve el sıkışması doğrulandı: stream,
    /// listener'a verilmelidir.</summary>
    public event Action<Stream>? PeerAccepted;

    /// <summary>Hayat döngüsü olayı (tanı günlüğü). Mesajda gizli bilgi yok.</summary>
    public event Action<string>? Status;

    public void Start()
    {
        // The `??=` makes Start idempotent: later calls never launch a second loop.
        _loop ??= RunAsync(_lifetime.Token);
    }

    /// <summary>Verilen peer adresleri için TURN izni oluşturur; kira yoksa bir şey yapmaz.</summary>
    public async Task PermitAsync(IEnumerable<string> addresses, CancellationToken cancellationToken)
    {
        // Take a local copy so a concurrent ReleaseAsync setting the field to null cannot affect
        // this call. With no allocation, nothing is recorded for later; callers must permit again
        // after a new lease appears.
        var allocation = _allocation;
        if (allocation is null)
        {
            return;
        }
        // Adres "ip:port" veya yalnız "ip" olabilir; izin yalnız IP adresine verilir, port atlanır.
        var ips = addresses
            .Select(a => IPEndPoint.TryParse(a, out var e) ? e.Address : IPAddress.TryParse(a, out var ip) ? ip : null)
            .Where(a => a is not null).Select(a => a!).ToList();
        try
        {
            await allocation.CreatePermissionAsync(ips, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TurnException or IOException or TimeoutException or OperationCanceledException)
        {
            Status?.Invoke($"TURN izni verilemedi: {ex.Message}");
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var backoff = TimeSpan.FromSeconds(5);
        while (!cancellationToken.IsCancellationRequested)
        {
            TurnCredential[] servers;
            try { servers = await _fetchServers(cancellationToken).ConfigureAwait(false); }
            // A fetch that timed out on its own (an HttpClient timeout is a TaskCanceledException) is
            // a failed round like any other; only the host's own cancellation ends the loop.
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested) { servers = Array.Empty<TurnCredential>(); }
            if (servers.Length == 0)
            {
                // With no servers, wait a fixed 5 minutes and leave the backoff unchanged.
                if (!await WaitAsync(TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false)) return;
                continue;
            }
            foreach (var server in servers)
            {
                try
                {
                    var allocation = await TurnTcpAllocation
                        .CreateAsync(new TurnServerEndpoint(server.Host, server.Port, server.Username, server.Password), cancellationToken)
                        .ConfigureAwait(false);
                    // The accept task is not awaited, so each handshake runs on its own and a slow
                    // peer does not hold up the allocation's callback.
                    allocation.PeerConnected += (stream, __) => _ = AcceptAsync(stream);
                    // Lost only signals the loop. The release and re-lease happen on the loop,
                    // never inside the allocation's event.
                    allocation.Lost += _ => _changed.Release();
                    _allocation = allocation;
                    Candidate = new IceCandidate
                    {
                        Type = "relay", Address = allocation.RelayedAddress.Address.ToString(),
                        Port = allocation.RelayedAddress.Port, Priority = 50,
                    };
                    CandidateChanged?.Invoke();
                    // Stop at the first server that grants a lease. Later servers are tried only
                    // after earlier ones fail.
                    break;
                }
                catch (Exception ex) when (ex is TurnException or IOException or System.Net.Sockets.SocketException or TimeoutException)
                {
                    Status?.Invoke($"TURN {server.Host}:{server.Port} kullanılamadı: {ex.Message}");
                }
                catch (OperationCanceledException) { return; }
            }
            // Still null here means every server failed in this round.
            if (_allocation is null)
            {
                if (!await WaitAsync(backoff, cancellationToken).ConfigureAwait(false)) return;
                // Delays go 5, 10, 20, 40, 80, 160 s, then stay capped at 300 s.
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 300));
            }
            else
            {
                // A successful lease resets the backoff, so the next failure starts again at 5 s.
                backoff = TimeSpan.FromSeconds(5);
                try { await _changed.WaitAsync(cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                // Release before the cooldown so the withdrawn candidate is announced without
                // waiting 2 s.
                await ReleaseAsync().ConfigureAwait(false);
                // Yeniden kiralamadan önce 2 s soğuma.
                if (!await WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false)) return;
            }
        }
    }

    private async Task AcceptAsync(Stream stream)
    {
        if (await DirectTransportListener.AnswerMagicAsync(stream, _lifetime.Token).ConfigureAwait(false))
        {
            PeerAccepted?.Invoke(stream);
        }
        else
        {
            // A failed handshake's stream is disposed here. On success, the stream's ownership
            // passes to the PeerAccepted subscriber.
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task ReleaseAsync()
    {
        var allocation = _allocation;
        _allocation = null;
        // CandidateChanged is raised only if a candidate was actually published.
        if (Candidate is not null)
        {
            Candidate = null;
            CandidateChanged?.Invoke();
        }
        if (allocation is not null)
        {
            await allocation.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<bool> WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // This returns false on cancellation, so callers exit quietly instead of throwing.
        try { await Task.Delay(delay, cancellationToken).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        // Release runs only after the loop has finished, so no lease can be swapped in during the
        // release.
        await ReleaseAsync().ConfigureAwait(false);
        _lifetime.Dispose();
        _changed.Dispose();
    }
}
