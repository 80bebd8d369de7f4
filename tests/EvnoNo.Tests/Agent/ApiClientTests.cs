using System.Net;
using System.Text;
using EvnoNo.Agent.Client;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class ApiClientTests
{
    /// <summary>Answers each request with the next status and body in line.</summary>
    private sealed class ScriptedHandler(params (HttpStatusCode Status, string Body)[] script) : HttpMessageHandler
    {
        /// <summary>
        /// Each request takes the next entry, so the script needs one entry for every request the
        /// client makes, in order.
        /// </summary>
        private int _next;
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            var (status, body) = script[_next++];
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            });
        }
    }

    [Fact(Timeout = 10_000)]
    public async Task ARefreshTokenRefusedAfterA401EndsTheSession()
    {
        // The expiry is far off, so only the 401 below can lead to the second refresh.
        const string tokens = """{"success":true,"tokens":{"accessToken":"a1","refreshToken":"r2","accessTokenExpiresAt":"2030-01-01T00:00:00Z"}}""";
        const string profile = """{"id":"u","email":"e@x","displayName":"E","organizationId":"o","organizationName":"O","role":"Member"}""";
        var handler = new ScriptedHandler(
            (HttpStatusCode.OK, tokens),                     // api/auth/refresh at restore
            (HttpStatusCode.OK, profile),                    // api/auth/me
            (HttpStatusCode.Unauthorized, "{}"),             // api/devices: the access token is no longer taken
            (HttpStatusCode.BadRequest, """{"error":"revoked"}""")); // api/auth/refresh: the refresh token neither
        using var api = new EvnoNoApiClient("http://localhost:5102", handler);
        Assert.True(await api.RestoreSessionAsync("r1", TestContext.Current.CancellationToken));
        // Subscribed after the restore, so only the failure below can set the flag.
        var expired = false;
        api.SessionExpired += () => expired = true;

        await Assert.ThrowsAsync<SessionExpiredException>(() => api.GetDevicesAsync(cancellationToken: TestContext.Current.CancellationToken));

        Assert.True(expired);
        // The refresh was refused by the server, which is not the same as the server being
        // unreachable.
        Assert.False(api.LastRefreshWasUnreachable);
        // The 401 leads to exactly one refresh, and api/devices is not asked again once that
        // refresh fails.
        Assert.Equal(["/api/auth/refresh", "/api/auth/me", "/api/devices", "/api/auth/refresh"], handler.Paths);
    }

    [Fact(Timeout = 10_000)]
    public async Task SigningOutWithAnExpiredAccessTokenRevokesTheRefreshTokenTheRetryGot()
    {
        await using var server = await RunningServer.StartAsync();
        using var api = new EvnoNoApiClient(server.Url);
        Assert.True((await api.RegisterAsync("bo@example.test", "correct-horse-2", "Bo", null!, TestContext.Current.CancellationToken)).Success);
        // The store is shared with the server's request threads, so it is only touched under its
        // gate.
        lock (server.Store.Gate)
        {
            // Registration made exactly one sign-in; expiring it now makes the client's access
            // token stale.
            Assert.Single(server.Store.SignIns).AccessTokenExpiresAt = DateTimeOffset.UtcNow;
        }

        // The logout is refused, the pair is rotated, and the retried logout must end the new sign-in.
        await api.SignOutAsync(TestContext.Current.CancellationToken);

        lock (server.Store.Gate)
        {
            // Empty means that the retried logout ended both the old sign-in and the rotated one.
            Assert.Empty(server.Store.SignIns);
        }
    }
}
