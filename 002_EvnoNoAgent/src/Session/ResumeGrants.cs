using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Session;

/// <summary>
/// The window in which a viewer may reconnect after <i>we</i> lost the link.
/// </summary>
/// <remarks>
/// <para>
/// A connection can drop while the server still holds a live pairing — a tunnel
/// restart, a network blip, a sleep. Redoing the fingerprint compare and the
/// consent prompt for those would make every transport hiccup feel like a
/// disconnect, and would pop the consent dialog on a machine whose user walked
/// away. "Request Control" is a separate ceremony and does not consult this.
/// </para>
/// <para>
/// The grant names the permissions the user already saw and approved, so resuming
/// cannot widen what the first consent authorised. It lives two minutes and is for
/// exactly one viewer: someone else who walks up to the keyboard has to be asked.
/// </para>
/// </remarks>
public static class ResumeGrants
{
    /// <summary>
    /// Grants live two minutes from Remember; one made at time t is refused from t plus two minutes
    /// on.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
    private static readonly Lock Gate = new();
    /// <summary>
    /// Keys compare without case, so fingerprints that differ only in letter case share one grant.
    /// </summary>
    private static readonly Dictionary<string, (SessionPermissions Permissions, DateTimeOffset ExpiresAt)> Grants
        = new(StringComparer.OrdinalIgnoreCase);

    public static void Remember(string viewerFingerprint, SessionPermissions permissions)
    {
        // Blank fingerprints are ignored, so no grant can be stored that an unidentified viewer
        // would match.
        if (string.IsNullOrWhiteSpace(viewerFingerprint)) return;
        lock (Gate)
        {
            Prune();
            // A second Remember for the same viewer replaces its grant and restarts the two
            // minutes.
            Grants[viewerFingerprint] = (permissions, DateTimeOffset.UtcNow + Lifetime);
        }
    }

    /// <summary>Takes the grant for this viewer, if there is one.</summary>
    public static SessionPermissions? TryConsume(string viewerFingerprint)
    {
        if (string.IsNullOrWhiteSpace(viewerFingerprint)) return null;
        lock (Gate)
        {
            Prune();
            // Removed rather than looked up: a grant is single-use, so a second resume has to go
            // through consent again.
            if (!Grants.Remove(viewerFingerprint, out var grant)) return null;
            // The strict > matches Prune's <=, so a grant at exactly its expiry is refused.
            return grant.ExpiresAt > DateTimeOffset.UtcNow ? grant.Permissions : null;
        }
    }

    public static void Clear() { lock (Gate) Grants.Clear(); }

    private static void Prune()
    {
        var now = DateTimeOffset.UtcNow;
        // ToList copies the entries, so removing from the dictionary inside the loop is allowed.
        foreach (var (fp, g) in Grants.ToList())
            if (g.ExpiresAt <= now) Grants.Remove(fp);
    }
}
