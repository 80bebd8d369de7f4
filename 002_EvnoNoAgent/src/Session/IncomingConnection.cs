using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Session;

/// <summary>
/// A viewer asking to be let in, as the local user is shown it: who it says it is, the fingerprint
/// its key proved, and the most this machine would grant, which the prompt starts from.
/// </summary>
public sealed record IncomingConnection(
    string ViewerName,
    string Fingerprint,
    string? AccountEmail,
    string? RemoteAddress,
    SessionPermissions Permissions);
