namespace EvnoNo.Protocol.Security;

/// <summary>Which end of a session this side is; it picks the direction of each derived key.</summary>
public enum SessionRole
{
    Viewer,
    Host,
}
