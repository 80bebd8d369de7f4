/*
 * Defines the shared vocabulary that parties on the wire exchange: numbered enums for credential
 * kinds, input and drawing actions, listener protocols, principals, permission roles, file
 * entries, session capabilities and start phases; string keys for policy scopes; and a client
 * policy record. None of it holds logic except the policy's lock lookup. Enum numbering and JSON
 * names are part of the contract, so reordering members changes what the other side reads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using static EvnoNo.Protocol.ProtocolConstants;

namespace EvnoNo.Protocol.Contracts;

// Some names intentionally match the Windows service API wire contract.
public enum ProtectedCredentialKind
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named kind and can be told apart
    /// from an unset field.
    /// </summary>
    WindowsPassword = 1,
    SessionPassword = 2,
    RecordingPassword = 3,
    RemoteClipboardText = 4,
    OperationalPage = 5
}

public enum RemoteInputAction
{
    MouseMove = 1,
    /// <summary>
    /// Members without an explicit value count up from the one before, so MouseButtonDown is 2 and
    /// TypeText is 8; inserting a member in the middle shifts every later number.
    /// </summary>
    MouseButtonDown,
    MouseButtonUp,
    MouseWheel,
    MouseHorizontalWheel,
    KeyDown,
    KeyUp,
    TypeText
}

public enum ListenerProtocol
{
    /// <summary>
    /// With a string enum converter these serialize as "tcp" and "udp"; without one they go out as
    /// their numbers, Tcp as 0 and Udp as 1.
    /// </summary>
    [JsonStringEnumMemberName("tcp")]
    Tcp,
    [JsonStringEnumMemberName("udp")]
    Udp
}

public enum RemoteDrawingAction
{
    Start = 1,
    Update,
    End,
    Clear
}

// Principal and access role vocabularies.
public enum RemotePrincipalType
{
    User,
    Code,
    Local
}

public enum RemotePermissionRole
{
    /// <summary>
    /// None is 0, so an unassigned role field defaults to None.
    /// </summary>
    None,
    Notify,
    View,
    Manage,
    Transfer,
    Elevate,
    Admin
}

public enum RemoteFileEntryKind
{
    Directory,
    File,
    Link,
    Unknown
}

public enum SessionCapability
{
    /// <summary>
    /// Implicit numbering runs from ViewScreen = 1 to RemotePrinting = 14.
    /// </summary>
    ViewScreen = 1,
    ControlRemoteDevice,
    TransferFiles,
    ShareAudio,
    ShareClipboard,
    ShareClipboardFiles,
    ViewSystemInfo,
    SendWakeOnLan,
    AllowDrawing,
    ManageServices,
    AccessWindowsRegistry,
    PerformPowerActions,
    UseTcpTunnelling,
    RemotePrinting
}

public enum SessionStartPhase
{
    /// <summary>
    /// Numbered 1 through 10, with Connected as 10.
    /// </summary>
    Authenticating = 1,
    WaitingForLocalApproval,
    WaitingForUserSession,
    RequestingSasPermission,
    StartingService,
    StartingControlPipe,
    HelperStarting,
    VerifyingHelper,
    RejectingNewSessionPending,
    Connected
}

// Policy values represent concerns. Most use a nullable value.
public static class PolicyEnforcementScope
{
    public const string AccessControl = "restricts_remote_access";
    public const string SessionRecording = "restricts_recording";
    public const string PasswordStrength = "restricts_password_requirements";
    public const string Only = "restricts_only";
    public const string CaptureFrameRate = "restricts_capture_frame_rate_options";
    public const string DirectConnections = "restricts_direct_connections";
    public const string LanDiscovery = "restricts_lan_discovery";
    public const string UpdateChecks = "restricts_update_checks";
    public const string RemoteInput = "restricts_remote_input";
    public const string VideoCodec = "restricts_video_codecs";
    public const string DisplayLimits = "limits_display_selection";
}

/// <summary>
/// Record equality compares each property, but LockedKeys is an array, so two policies with the
/// same key list are equal only if they share the same array instance.
/// </summary>
public sealed record ClientPolicy
{
    /// <summary>
    /// One shared instance with every nullable setting null, Version 0 and no locked keys; being
    /// init-only, it cannot be changed, and a with-expression yields a new copy.
    /// </summary>
    public static ClientPolicy Unrestricted { get; } = new();
    public long Version { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    // Authentication and security.
    public bool? AllowUnattendedAccess { get; init; }
    public bool? AllowSessionPassword { get; init; }
    public bool? AllowElevation { get; init; }
    public int? MinimumPasswordLength { get; init; }
    public string? InteractiveAccess { get; init; }
    public bool? AllowSecureAttention { get; init; }
    public bool? AllowLockLocalInput { get; init; }
    public bool? AllowPrivacyMode { get; init; }
    public bool? LockAccountOnSessionEnd { get; init; }
    public bool? ShowNoticeWhenInputBlocked { get; init; }

    // Remote session capabilities.
    public bool? AllowRemoteControl { get; init; }
    public bool? AllowFileTransfer { get; init; }
    public bool? AllowClipboardSync { get; init; }
    public bool? AllowAudio { get; init; }
    public bool? AllowSessionRecording { get; init; }
    public bool? ForceSessionRecording { get; init; }
    public bool? RecordIncomingSessions { get; init; }
    public bool? AllowRemoteRecording { get; init; }
    public bool? AllowFileManager { get; init; }
    public bool? AllowClipboardFiles { get; init; }
    public bool? AllowSystemInfo { get; init; }
    public bool? AllowDrawing { get; init; }
    public bool? AllowPowerActions { get; init; }
    public bool? AllowTcpTunnels { get; init; }
    public bool? AllowRemotePrinting { get; init; }

    // User indication during sessions.
    public bool? RequirePrivacyScreen { get; init; }
    public bool? RequireLockOnDisconnect { get; init; }
    public bool? ShowSessionBanner { get; init; }

    // Connectivity.
    public bool? AllowDirectConnections { get; init; }
    public bool? AllowLanDiscovery { get; init; }

    // Startup and local access.
    public bool? StartHostOnLaunch { get; init; }
    public bool? MinimiseToTray { get; init; }
    public bool? AllowWakeOnLan { get; init; }
    public bool? AllowUpdateCheck { get; init; }
    public string? UpdateChannel { get; init; }

    // Connection defaults.
    public string? VideoCodec { get; init; }
    public int? CaptureFrameRate { get; init; }
    public bool? ScaleToFit { get; init; }
    public bool? ShowRemoteCursor { get; init; }
    public bool? StartSessionsFullScreen { get; init; }
    public string? DefaultQuality { get; init; }
    public string? Language { get; init; }
    public bool? DarkTheme { get; init; }

    /// <summary>
    /// Starts as an empty array so IsLocked returns false on a default policy instead of failing on
    /// a missing list.
    /// </summary>
    public string[] LockedKeys { get; init; } = [];
    /// <summary>
    /// Matching ignores case by ordinal comparison, so "AllowAudio" and "allowaudio" count as the
    /// same key; the array is scanned front to back.
    /// </summary>
    public bool IsLocked(string key) => LockedKeys.Contains(key, StringComparer.OrdinalIgnoreCase);
}
