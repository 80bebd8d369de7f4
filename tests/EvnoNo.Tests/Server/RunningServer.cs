using EvnoNo.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvnoNo.Tests.Server;

/// <summary>The stand-in server, started in this process on a free loopback port.</summary>
internal sealed class RunningServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private RunningServer(WebApplication app)
    {
        _app = app;
        // This is read after StartAsync, when the requested port 0 has been replaced by the port
        // actually bound.
        Url = app.Urls.First();
    }

    public string Url { get; }

    public ServerStore Store => _app.Services.GetRequiredService<ServerStore>();

    public static async Task<RunningServer> StartAsync(params string[] settings)
    {
        // Port 0 asks the operating system for a free port, so parallel runs do not collide.
        var app = StandInServer.Build(["--urls", "http://127.0.0.1:0", .. settings]);
        await app.StartAsync(TestContext.Current.CancellationToken);
        return new RunningServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
