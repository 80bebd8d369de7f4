/*
 * Immutable records for the host handshake, authentication and session rights, all but
 * SessionPermissions derived from ControlMessage; `required` members must be set when each is
 * built.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace EvnoNo.Protocol.Messages;

public sealed record HostHello : ControlMessage
{
    public ushort ProtocolVersion { get; init; } = 1;

    public required string IdentityKey { get; init; }

    public required string EphemeralKey { get; init; }

    public required string Nonce { get; init; }

    public required string DisplayName { get; init; }

    public required string Platform { get; init; }

    public required string Signature { get; init; }
}

public sealed record AuthChallenge : ControlMessage
{
    public required AuthMethod[] AcceptedMethods { get; init; }

    public required string Challenge { get; init; }

    public string? PasswordSalt { get; init; }

    /// <summary>
    /// Defaults to an empty array instead of null when left unset.
    /// </summary>
    public string[] AlternatePasswordSalts { get; init; } = [];

    /// <summary>
    /// Starts at 3 unless the sender sets another count.
    /// </summary>
    public int RemainingAttempts { get; init; } = 3;
}

public sealed record AuthProof : ControlMessage
{
    public required AuthMethod Method { get; init; }

    public string[] Proofs { get; init; } = [];

    public string? Ticket { get; init; }
}

public sealed record SessionPermissions
{
    /// <summary>
    /// Only viewing, input, file transfer and clipboard default to true; the six other flags start
    /// false.
    /// </summary>
    public bool ViewScreen { get; init; } = true;
    public bool ControlInput { get; init; } = true;
    public bool TransferFiles { get; init; } = true;
    public bool MountDrives { get; init; } = false;
    public bool ShareClipboard { get; init; } = true;
    public bool CaptureAudio { get; init; } = false;
    public bool AllowElevation { get; init; } = false;
    public bool RecordSession { get; init; } = false;
    public bool AllowPowerActions { get; init; } = false;
    public bool AllowTcpTunnels { get; init; } = false;

    /// <summary>
    /// Each read builds a new instance: clearing these four flags leaves all ten false, since the
    /// rest already default to false.
    /// </summary>
    public static SessionPermissions None => new()
    {
        ViewScreen = false,
        ControlInput = false,
        TransferFiles = false,
        ShareClipboard = false
    };
}
