namespace EvnoNo.Agent.Update;

/// <summary>
/// The agent's version as the helper's status names it (<c>AgentVersion</c>); nothing reads a member
/// of it. The product's own version string is <see cref="Protocol.AppVersion.Current"/>.
/// </summary>
public static class Version
{
}
