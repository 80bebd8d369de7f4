using System.Text.Json;
using EvnoNo.Protocol;

namespace EvnoNo.Agent.Client;

/// <summary>
/// What the installation decides rather than the user: which server this copy talks to and what
/// it may do there. Read from <c>deployment.json</c> beside the executable.
/// </summary>
public sealed record DeploymentConfig
{
    private const string FileName = "deployment.json";

    public string ServerUrl { get; init; } = "http://localhost:5000";

    /// <summary>Whether a server URL saved in the settings may replace <see cref="ServerUrl"/>.</summary>
    public bool AllowServerChange { get; init; } = true;

    /// <summary>Whether this copy may run without an account.</summary>
    public bool AllowAnonymousUse { get; init; } = true;

    /// <summary>The shipped configuration, or the defaults when there is none or it cannot be read.</summary>
    public static DeploymentConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<DeploymentConfig>(File.ReadAllText(path), EvnoNoJson.Options) ?? new();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file leaves the defaults in force.
        }

        return new DeploymentConfig();
    }
}
