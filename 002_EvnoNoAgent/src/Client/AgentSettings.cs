using System.Text.Json;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;

namespace EvnoNo.Agent.Client;

/// <summary>
/// This user's settings and device identity, kept as JSON under <see cref="DataDirectory"/>. The
/// directory follows the per-user local data folder, so another one (on Linux another
/// XDG_DATA_HOME) runs a second, independent instance with its own identity.
/// </summary>
public sealed class AgentSettings
{
    private const string SettingsFile = "settings.json";
    private const string IdentityFile = "identity.key";
    private static readonly Lock SaveGate = new();

    /// <summary>Where settings, identity and the agent's other local files live.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "EvnoNo");

    private static string SettingsPath => Path.Combine(DataDirectory, SettingsFile);

    // ---- Account and server ---------------------------------------------------------------------

    public string ServerUrl { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public string? DisplayName { get; set; }
    public string? Alias { get; set; }
    public string? LastSeenAnnouncementId { get; set; }

    // ---- Hosting --------------------------------------------------------------------------------

    public bool StartHostOnLaunch { get; set; } = true;
    public bool AllowDirectConnections { get; set; } = true;

    /// <summary>TCP port of the direct listener.</summary>
    public int DirectPort { get; set; } = 5200;

    public bool LanDiscoveryEnabled { get; set; } = true;

    /// <summary>Where LAN discovery announces this machine: the local broadcast address unless set (127.255.255.255, loopback's broadcast address, keeps it on this machine).</summary>
    public string LanDiscoveryAddress { get; set; } = "255.255.255.255";
    public InteractiveAccess InteractiveAccess { get; set; } = InteractiveAccess.Ask;
    public bool UnattendedAccessEnabled { get; set; }

    /// <summary>PasswordHasher form <c>argon2id$salt$hash</c>; never the password itself.</summary>
    public string? UnattendedPasswordHash { get; set; }

    public SessionPermissions UnattendedPermissions { get; set; } = new();
    public bool SessionPasswordEnabled { get; set; } = true;
    public int SessionPasswordLength { get; set; } = 8;

    // ---- What a session may do here -------------------------------------------------------------

    public bool ClipboardSyncEnabled { get; set; } = true;
    public bool ClipboardFilesEnabled { get; set; } = true;
    public bool AllowFileManager { get; set; } = true;
    public bool AllowSystemInfoRequests { get; set; } = true;
    public bool AllowDrawing { get; set; } = true;
    public bool AllowRemoteRestart { get; set; } = true;
    public bool AllowTcpTunnels { get; set; } = true;
    public bool AllowRemoteRecording { get; set; } = true;
    public bool RemotePrintingEnabled { get; set; } = true;
    public bool PrintOnArrival { get; set; }
    public bool AllowSecureAttention { get; set; } = true;
    public bool AllowLockLocalInput { get; set; } = true;
    public bool AllowPrivacyMode { get; set; } = true;
    public bool PrivacyBlankScreen { get; set; }
    public bool PrivacyBlockLocalInput { get; set; }
    public bool LockOnDisconnect { get; set; }
    public bool LockAccountOnSessionEnd { get; set; }
    public bool ShowNoticeWhenInputBlocked { get; set; } = true;
    public bool ShowSessionBanner { get; set; } = true;
    public bool RecordIncomingSessions { get; set; }
    public bool AutoRecordSessions { get; set; }
    public string? RecordingDirectory { get; set; }
    public string? DownloadDirectory { get; set; }
    public bool AudioEnabled { get; set; } = true;

    /// <summary>Playback volume of remote sound, 0-100.</summary>
    public int AudioVolume { get; set; } = 80;

    // ---- Viewing --------------------------------------------------------------------------------

    /// <summary>"auto", "h264" or "jpeg".</summary>
    public string VideoCodec { get; set; } = "auto";

    /// <summary>Highest capture frame rate; 0 is automatic.</summary>
    public int CaptureFrameRate { get; set; }

    public QualityPreset DefaultQuality { get; set; } = QualityPreset.Auto;
    public bool ScaleToFit { get; set; } = true;
    public bool ShowRemoteCursor { get; set; } = true;
    public bool StartSessionsFullScreen { get; set; }

    // ---- The app --------------------------------------------------------------------------------

    public bool MinimiseToTray { get; set; } = true;
    public bool WakeBeforeConnecting { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateChannel { get; set; } = "stable";

    /// <summary>Interface language code; empty follows the system.</summary>
    public string? Language { get; set; }

    public bool DarkTheme { get; set; }

    /// <summary>The saved settings, or the defaults when there are none or they cannot be read.</summary>
    public static AgentSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                return JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(SettingsPath), EvnoNoJson.Options) ?? new();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged file starts over from the defaults rather than keeping the app from starting.
        }

        return new AgentSettings();
    }

    public void Save()
    {
        // The agent saves from its own threads too (a rotated token, a new policy), so one at a time.
        using (SaveGate.EnterScope())
        {
            Directory.CreateDirectory(DataDirectory);
            // Written aside and moved over, so a crash mid-write never leaves half a file.
            var temporary = SettingsPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, EvnoNoJson.Options));
            File.Move(temporary, SettingsPath, overwrite: true);
        }
    }

    /// <summary>This device's long-term key, created on first use.</summary>
    public static DeviceIdentity LoadIdentity()
    {
        var path = Path.Combine(DataDirectory, IdentityFile);
        if (File.Exists(path))
        {
            return DeviceIdentity.FromPrivateKey(Convert.FromBase64String(File.ReadAllText(path).Trim()));
        }

        var identity = DeviceIdentity.Generate();
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(path, Convert.ToBase64String(identity.ExportPrivateKey()));
        if (!OperatingSystem.IsWindows())
        {
            // The private key is for this user alone.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        return identity;
    }

    /// <summary>The name others see for this machine.</summary>
    public string ResolveDisplayName() =>
        string.IsNullOrWhiteSpace(DisplayName) ? Environment.MachineName : DisplayName.Trim();

    /// <summary>Where received files go.</summary>
    public string ResolveDownloadDirectory() =>
        string.IsNullOrWhiteSpace(DownloadDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            : DownloadDirectory;
}
