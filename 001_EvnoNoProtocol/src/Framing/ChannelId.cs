namespace EvnoNo.Protocol.Framing;

/// <summary>The logical channel a frame belongs to; one byte on the wire.</summary>
public enum ChannelId : byte
{
    /// <summary>JSON control messages; the handshake runs here.</summary>
    Control = 0,
    Video = 1,
    Audio = 2,
    Input = 3,
    Clipboard = 4,
    FileTransfer = 5,
    Chat = 6,
    TcpTunnel = 7,
}

/// <summary>How a frame's payload was transformed before it was written.</summary>
[Flags]
public enum FrameFlags : byte
{
    None = 0,
    Compressed = 1,
    Encrypted = 2,
}
