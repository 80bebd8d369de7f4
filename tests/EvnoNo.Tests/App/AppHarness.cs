using EvnoNo.Agent.Client;
using EvnoNo.App.ViewModels;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>
/// App tests point XDG_DATA_HOME (the agent's settings and identity) at folders of their own, so
/// they do not run beside other tests.
/// </summary>
[CollectionDefinition(DisableParallelization = true)]
public sealed class AppCollection;

/// <summary>The app's shell as App.axaml.cs builds it, with its own data folder, against a server.</summary>
internal sealed class AppHarness : IAsyncDisposable
{
    private readonly string? _previousDataHome;

    private AppHarness(string data, string? previousDataHome, ShellViewModel shell)
    {
        DataHome = data;
        _previousDataHome = previousDataHome;
        Shell = shell;
    }

    public string DataHome { get; }

    public ShellViewModel Shell { get; }

    /// <summary>A fresh install pointed at <paramref name="server"/>, started as the window does (anonymous until signed in).</summary>
    public static async Task<AppHarness> StartAsync(RunningServer server, string name = "test-pc", Action<AgentSettings>? configure = null)
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var data = Directory.CreateTempSubdirectory("evnono-app-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // What the user would have chosen in Settings: this server, no LAN broadcasts, no listener.
        var settings = new AgentSettings
        {
            ServerUrl = server.Url,
            DisplayName = name,
            LanDiscoveryEnabled = false,
            AllowDirectConnections = false,
            DirectPort = 0,
            StartHostOnLaunch = false,
            CheckForUpdates = false,
            DownloadDirectory = Path.Combine(data, "Downloads"),
            RecordingDirectory = Path.Combine(data, "Recordings"),
        };
        configure?.Invoke(settings);
        settings.Save();
        var shell = new ShellViewModel();
        await shell.InitialiseAsync();
        return new AppHarness(data, previous, shell);
    }

    /// <summary>Registers an account through the sign-in overlay; null on success, else the error shown.</summary>
    public async Task<string?> RegisterAsync(string email, string password = "long-enough-1", string? inviteCode = null)
    {
        var signIn = Shell.SignIn;
        signIn.Reset();
        signIn.ShowRegistrationCommand.Execute(null);
        signIn.Email = email;
        signIn.Password = password;
        signIn.InviteCode = inviteCode ?? string.Empty;
        await signIn.SubmitCommand.ExecuteAsync(null);
        return signIn.Error;
    }

    public async ValueTask DisposeAsync()
    {
        await Shell.ShutdownAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        try
        {
            Directory.Delete(DataHome, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
