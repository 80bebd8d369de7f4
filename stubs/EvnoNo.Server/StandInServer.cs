// Stand-in for the EvnoNo server, which is not part of this repository: a small in-memory
// replacement serving the HTTP API, the SignalR signalling hub and the WebSocket relay that the
// client calls, on this machine. Nothing survives a restart.
//
// Settings (command line or environment, e.g. --Policy=policy.json):
//   Policy        a JSON file with the ClientPolicy every device gets ({} when unset or deleted);
//                 watched, so saving it tells the devices online to fetch it again
//   Turn          TURN servers handed out by api/turn, e.g. --Turn:0:Host=… --Turn:0:Username=… (none when unset)
//   Release       an installer file offered by api/updates/check, with ReleaseVersion (and
//                 optionally ReleaseChannel, default "stable", ReleaseNotes, ReleaseMandatory);
//                 watched, so the file appearing or changing publishes the release over the hub
//   Announcement  a JSON file with the current Announcement; watched, so editing or deleting it
//                 publishes or withdraws it over the hub
//   Blocked       a text file of blocked devices, one numeric id a line, optionally followed by the
//                 reason; watched, so a device listed is blocked at once and one taken off let back in
//   Accounts      accounts made at start, e.g. --Accounts:0:Email=… --Accounts:0:Password=…
//                 --Accounts:0:DisplayName=… --Accounts:0:TwoFactorSecret=<base32> (two-factor sign-in)

using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using Microsoft.AspNetCore.Authentication;

namespace EvnoNo.Server;

public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration;
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        // The protocol's own JSON rules, so names and enums read back exactly as the client wrote them.
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            foreach (var converter in EvnoNoJson.Options.Converters)
            {
                options.SerializerOptions.Converters.Add(converter);
            }
        });
        builder.Services.AddSingleton(new ServerStore
        {
            AccessTokenLifetime = configuration.GetValue("AccessTokenLifetime", TimeSpan.FromHours(12)),
        });
        builder.Services.AddAuthentication(BearerAuthentication.Scheme)
            .AddScheme<AuthenticationSchemeOptions, BearerAuthentication>(BearerAuthentication.Scheme, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<AnnouncementFeed>();
        builder.Services.AddSingleton<AdminFeed>();

        var app = builder.Build();
        var store = app.Services.GetRequiredService<ServerStore>();
        SeedAccounts(store, configuration);

        app.UseWebSockets();
        app.UseAuthentication();
        app.UseAuthorization();

        var api = app.MapGroup("api");
        AccountEndpoints.Map(app, api);
        DeviceEndpoints.Map(api);
        WorkspaceEndpoints.Map(api);
        MapServerEndpoints(app, api, configuration);
        app.MapHub<SignalingHub>("/hubs/signaling").RequireAuthorization();
        app.Map("/relay/{sessionId}", Relay.HandleAsync);

        app.Services.GetRequiredService<AnnouncementFeed>().Start(configuration["Announcement"]);
        app.Services.GetRequiredService<AdminFeed>().Start();
        return app;
    }

    public static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";

    public static Caller? CallerOf(HttpContext context) => context.Items[typeof(Caller)] as Caller;

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    /// <summary>Lets only a signed-in account through; an anonymous device is refused with 403.</summary>
    public static RouteGroupBuilder ForAccounts(this RouteGroupBuilder group) =>
        group.RequireAuthorization().AddEndpointFilter(async (context, next) =>
            CallerOf(context.HttpContext)?.SignIn is null
                ? Error(403, "Sign in to an EvnoNo account to use this.")
                : await next(context));

    private static void SeedAccounts(ServerStore store, IConfiguration configuration)
    {
        foreach (var seed in configuration.GetSection("Accounts").GetChildren())
        {
            var email = seed["Email"] ?? throw new InvalidOperationException($"Accounts:{seed.Key}:Email is not set.");
            store.CreateAccount(email, seed["Password"] ?? throw new InvalidOperationException($"Accounts:{seed.Key}:Password is not set."),
                seed["DisplayName"] ?? email.Split('@')[0], seed["TwoFactorSecret"], invitation: null);
        }
    }

    /// <summary>What the server says about itself and hands every device: info, policy, TURN, updates.</summary>
    private static void MapServerEndpoints(WebApplication app, RouteGroupBuilder api, IConfiguration configuration)
    {
        api.MapGet("server/info", (ServerStore store) => new ServerInfo
        {
            ServerName = configuration["ServerName"] ?? "EvnoNo stand-in server",
            Version = typeof(StandInServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            ProtocolVersion = ProtocolVersion.Current,
            RegistrationOpen = true,
            StunServers = [],
            RelayAvailable = true,
            // Hosts let in only a viewer whose session ticket this key signed.
            TicketPublicKey = Convert.ToBase64String(store.TicketKey.PublicKey),
        });

        api.MapGet("policy", (AdminFeed feed) => Results.Text(feed.Policy, "application/json")).RequireAuthorization();

        var turn = configuration.GetSection("Turn").Get<TurnCredential[]>() ?? [];
        api.MapGet("turn", () => turn).RequireAuthorization();

        var releaseVersion = configuration["Release"] is null ? null
            : configuration["ReleaseVersion"] ?? throw new InvalidOperationException("Release is set but ReleaseVersion is not.");
        var releaseChannel = configuration["ReleaseChannel"] ?? "stable";
        api.MapGet("updates/check", (HttpRequest request, string version, string? channel, AdminFeed feed) =>
        {
            var (release, releaseSha256) = feed.Release ?? default;
            var available = release is not null
                && string.Equals(channel ?? "stable", releaseChannel, StringComparison.OrdinalIgnoreCase)
                && ParseVersion(releaseVersion!) > ParseVersion(version);
            var mandatory = configuration.GetValue("ReleaseMandatory", false);
            return new UpdateCheckResponse
            {
                UpdateAvailable = available,
                UpdateRequired = available && mandatory,
                CurrentVersion = version,
                Release = !available ? null : new ReleaseInfo
                {
                    Channel = releaseChannel,
                    Version = releaseVersion!,
                    DownloadUrl = $"{BaseUrl(request)}/downloads/{Uri.EscapeDataString(release!.Name)}",
                    Sha256 = releaseSha256,
                    SizeBytes = release.Length,
                    Notes = configuration["ReleaseNotes"],
                    Mandatory = mandatory,
                    PublishedAt = release.LastWriteTimeUtc,
                },
            };
        });
        if (configuration["Release"] is { } releasePath)
        {
            app.MapGet($"/downloads/{Path.GetFileName(releasePath)}", (AdminFeed feed) =>
                feed.Release is { } release ? Results.File(release.File.FullName, "application/octet-stream") : Results.NotFound());
        }

        api.MapGet("announcements/current", (HttpContext context, AnnouncementFeed feed) =>
        {
            var current = feed.Current;
            // Devices without an account see only what was published for them too.
            return current is null || !current.IsLive(DateTimeOffset.UtcNow)
                   || (CallerOf(context)?.SignIn is null && !current.IncludeUnregistered)
                ? Results.NoContent()
                : Results.Ok(current);
        });
    }

    private static Version ParseVersion(string text) =>
        Version.TryParse(text.Split('-', '+')[0], out var version) ? version : new Version(0, 0);
}
