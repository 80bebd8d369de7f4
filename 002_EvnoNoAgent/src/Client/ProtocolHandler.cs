using System.Runtime.Versioning;
using Microsoft.Win32;

namespace EvnoNo.Agent.Client;

/// <summary>A connection asked for by an <c>evnono://connect/&lt;target&gt;?password=…</c> link.</summary>
public sealed record ProtocolRequest(string Target, string? Password);

/// <summary>
/// The <c>evnono://</c> deep links: reading them from the command line or from a second instance,
/// and registering the scheme with the system.
/// </summary>
public static class ProtocolHandler
{
    public const string Scheme = "evnono";

    /// <summary>The first argument that is a valid link, or null.</summary>
    public static ProtocolRequest? FromArguments(string[] args)
    {
        foreach (var argument in args)
        {
            if (TryParse(argument, out var request))
            {
                return request;
            }
        }

        return null;
    }

    public static bool TryParse(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ProtocolRequest? request)
    {
        request = null;
        if (string.IsNullOrWhiteSpace(text)
            || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals("connect", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The target is the first path segment, e.g. "123 456 789" or an alias.
        var target = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/').Split('/')[0]).Trim();
        if (target.Length == 0)
        {
            return false;
        }

        string? password = null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts[0].Equals("password", StringComparison.OrdinalIgnoreCase) && parts.Length == 2)
            {
                password = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }
        }

        request = new ProtocolRequest(target, string.IsNullOrEmpty(password) ? null : password);
        return true;
    }

    /// <summary>Points the scheme at this executable for the current user.</summary>
    [SupportedOSPlatform("windows")]
    public static bool TryRegister()
    {
        var executable = Environment.ProcessPath;
        if (executable is null)
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue(string.Empty, "URL:EvnoNo");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{executable}\" \"%1\"");
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
