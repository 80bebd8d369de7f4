namespace EvnoNo.Protocol.Messages;

/// <summary>The encoder trade-off a viewer asks for. <see cref="Auto"/> is the default.</summary>
public enum QualityPreset
{
    Auto,
    Best,
    Speed,
    Bandwidth,
}

/// <summary>A power action a viewer may ask the host to carry out.</summary>
public enum PowerAction
{
    Lock,
    SignOut,
    Restart,
    ShutDown,
}

public enum FileEntryKind
{
    File,
    Directory,
    Link,
}

/// <summary>
/// The type byte that opens an encoded <see cref="InputEvent"/>. Numbering starts at 1, so a
/// zeroed event is not a valid move.
/// </summary>
public enum InputEventType : byte
{
    MouseMove = 1,
    MouseButton = 2,
    MouseWheel = 3,
    Key = 4,
    Text = 5,
}

public enum MouseButton : byte
{
    Left,
    Right,
    Middle,
    XButton1,
    XButton2,
}

/// <summary>Modifier keys held during a key event; one byte on the wire.</summary>
[Flags]
public enum KeyModifiers : byte
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Meta = 8,
}

/// <summary>How a viewer proves it may connect, offered in <see cref="AuthChallenge.AcceptedMethods"/>.</summary>
public enum AuthMethod
{
    /// <summary>No proof; the host's own policy (e.g. asking its user) decides.</summary>
    None,
    /// <summary>An HMAC proof made with the host's session or unattended password.</summary>
    SessionPassword,
}

/// <summary>The first byte of a <see cref="TunnelFrame"/>.</summary>
public enum TunnelOpcode : byte
{
    Open = 1,
    Accepted = 2,
    Data = 3,
    Close = 4,
    Error = 5,
}

public enum VideoCodec : byte
{
    Jpeg = 0,
    H264 = 1,
}

[Flags]
public enum VideoFrameFlags : byte
{
    None = 0,
    KeyFrame = 1,
    /// <summary>The host has privacy mode on, so its local screen is hidden.</summary>
    PrivacyModeActive = 2,
}

/// <summary>The first byte of every payload on the video channel.</summary>
public enum VideoPacketType : byte
{
    Frame = 0,
    CursorShape = 1,
    CursorPosition = 2,
}

/// <summary>
/// The first byte of a payload on the file channel: a JSON <see cref="FileMessage"/> follows
/// <see cref="Control"/>, a <see cref="FileChunkHeader"/> and data follow <see cref="Chunk"/>.
/// </summary>
public enum FileFrameKind : byte
{
    Control = 0,
    Chunk = 1,
}
