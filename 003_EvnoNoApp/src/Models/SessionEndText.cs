using EvnoNo.Agent.Session;
using EvnoNo.App.Localization;

namespace EvnoNo.App.Models;

// Maps a real end cause onto the full-screen session-ended view text, so the UI never claims the
// controlled party ended the session when it dropped or asked to stop. Each cause's own title
// states it plainly — remote end, server end, or lost connection — rather than falling back on a
// generic label; a local end just gets the plain disconnected title with the given reason.
public static class SessionEndText
{
    public static (string Title, string Detail) For(SessionEndKind kind, string reason, string peer)
    {
        // Name the other side once, so every detail line stays free of the phrase "the remote party".
        var who = string.IsNullOrWhiteSpace(peer) ? Localizer.Get("SessionEndPeer") : peer;
        // Any kind not listed below, not just LocalHungUp, falls through to the plain disconnected
        // title.
        switch (kind)
        {
            case SessionEndKind.PeerHungUp: // the controlled side sent BYE
                return (Localizer.Get("SessionEndRemoteTitle"), string.Format(Localizer.Get("SessionEndRemoteDetail"), who));
            case SessionEndKind.Revoked: // the signaling server closed the room
                // The reason passes through untouched, so an empty or null reason leaves the
                // detail blank under the server title.
                return (Localizer.Get("SessionEndServerTitle"), reason);
            case SessionEndKind.ConnectionLost: // the data channel / streams failed
                // The localized detail template must use only placeholder {0}, or string.Format
                // throws FormatException at runtime.
                return (Localizer.Get("SessionEndLostTitle"), string.Format(Localizer.Get("SessionEndLostDetail"), who));
            default: // LocalHungUp
                // The reason is used as given here too, with no fallback text when it is blank.
                return (Localizer.Get("SessionDisconnected"), reason);
        }
    }
}
