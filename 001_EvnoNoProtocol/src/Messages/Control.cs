using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>Agent→Viewer: kimlik doğrulama sonucu ve oturum yetkileri.</summary>
public sealed record AuthResult : ControlMessage
{
    public required bool Success { get; init; }
    public string? FailureReason { get; init; }
    /// <summary>
    /// Defaults to an empty SessionPermissions, so a failed result still carries a non-null object.
    /// </summary>
    public SessionPermissions Permissions { get; init; } = new();
    /// <summary>Başarısız denemeden sonra istemcinin beklemesi gereken saniye (brute-force).</summary>
    public int RetryAfterSeconds { get; init; }
}

/// <summary>Agent tarafındaki bir fiziksel ekranın tanımı.</summary>
public sealed record MonitorDescriptor
{
    /// <summary>
    /// Zero-based, as Label adds one when displaying it.
    /// </summary>
    public required int Index { get; init; }
    /// <summary>İşletim sisteminin verdiği kısa ad (örn. <c>\\.\DISPLAY1</c>).</summary>
    public required string Name { get; init; }
    /// <summary>
    /// Offset within the virtual desktop space shared by every entry in Monitors.
    /// </summary>
    public required int X { get; init; }
    public required int Y { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public bool IsPrimary { get; init; }
    /// <summary>
    /// Ekranın DPI ölçek oranı — 100%=1.0, 150%=1.5.
    /// </summary>
    public double ScaleFactor { get; init; } = 1.0;

    /// <summary>
    /// Index is zero-based and Label shows it one-based, so Index 0 at 1920×1080 on the primary
    /// screen reads "Monitör 1 · 1920×1080 · ana".
    /// </summary>
    public string Label =>
        $"Monitör {Index + 1} · {Width}×{Height}{(IsPrimary ? " · ana" : string.Empty)}";
}

/// <summary>
/// Agent→Viewer: oturum kuruldu, host bilgisi, ekranlar ve oturum ID'si.
/// </summary>
public sealed record SessionReady : ControlMessage
{
    public required string SessionId { get; init; }

    /// <summary>Sanal masaüstü koordinat uzayındaki tüm fiziksel ekranlar.</summary>
    public required MonitorDescriptor[] Monitors { get; init; }

    /// <summary>Aktif yakalama hedefi (bkz. <see cref="Monitors"/>).</summary>
    public required int ActiveMonitor { get; init; }

    /// <summary>
    /// Required here, unlike in AuthResult; later changes arrive through PermissionUpdate.
    /// </summary>
    public required SessionPermissions Permissions { get; init; }
    public required string HostName { get; init; }
    /// <summary>"windows", "macos" gibi host platformu.</summary>
    public required string Platform { get; init; }

    /// <summary>Agent şu an UAC-elevated (yönetici) olarak mı çalışıyor.</summary>
    public bool IsElevated { get; init; }
}

/// <summary>
/// Agent→Viewer: yakalanabilir ekran listesi + şu an seçili olanın indeksi.
/// </summary>
public sealed record MonitorLayout : ControlMessage
{
    /// <summary>Sanal masaüstü koordinat uzayındaki tüm fiziksel ekranlar.</summary>
    public required MonitorDescriptor[] Monitors { get; init; }

    /// <summary>Şu an aktif yakalama hedefinin indeksi.</summary>
    public required int ActiveMonitor { get; init; }
}

/// <summary>
/// Viewer→Agent: yakalanabilir ekranlar arasından birini seç.
/// </summary>
public sealed record SelectMonitor : ControlMessage
{
    public required int Index { get; init; }
}

/// <summary>Viewer→Agent: kalite değiştirme isteği.</summary>
public sealed record SetQuality : ControlMessage
{
    public required QualityPreset Preset { get; init; }
    /// <summary>Preset dışında istemci üst sınırları.</summary>
    public int? MaxFps { get; init; }
    public int? MaxBitrateKbps { get; init; }
}

/// <summary>Viewer→Agent: tam bir keyframe iste (paket kaybı sonrası kurtarma).</summary>
public sealed record RequestKeyFrame : ControlMessage;

/// <summary>Viewer→Agent: Privacy Mode (host-side blank + input block) aç/kapat.</summary>
public sealed record SetPrivacyMode : ControlMessage
{
    /// <summary>
    /// All three default to false, so a message with no fields set turns every privacy option off.
    /// </summary>
    public bool BlankRemoteScreen { get; init; }
    public bool BlockRemoteInput { get; init; }
    public bool LockOnDisconnect { get; init; }
}

/// <summary>Agent→Viewer: yetki değişikliği bildirimi.</summary>
public sealed record PermissionUpdate : ControlMessage
{
    /// <summary>
    /// Carries a whole SessionPermissions set rather than a single changed flag.
    /// </summary>
    public required SessionPermissions Permissions { get; init; }
}
