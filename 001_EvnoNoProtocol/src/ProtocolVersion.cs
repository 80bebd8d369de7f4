using System.Reflection;

namespace EvnoNo.Protocol;

/// <summary>Wire-level constants shared by every contract.</summary>
public static class ProtocolConstants
{
}

/// <summary>
/// The handshake version both peers must speak; a hello carrying any other value is refused.
/// </summary>
public static class ProtocolVersion
{
    public const ushort Current = 1;
}

/// <summary>The version of this build, as reported to the server and shown in the UI.</summary>
public static class AppVersion
{
    /// <summary>
    /// The assembly's informational version without the "+commit" suffix the SDK appends.
    /// </summary>
    public static string Current { get; } =
        (typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppVersion).Assembly.GetName().Version?.ToString(3)
         ?? "0.0.0").Split('+')[0];
}
