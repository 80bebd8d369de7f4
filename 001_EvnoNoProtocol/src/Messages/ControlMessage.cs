using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// Polymorphic envelope for the JSON control channel. Each subtype
/// carries a fixed "kind" string the receiver dispatches on.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ViewerHello), "viewer-hello")]
[JsonDerivedType(typeof(HostHello), "host-hello")]
[JsonDerivedType(typeof(AuthChallenge), "auth-challenge")]
[JsonDerivedType(typeof(AuthProof), "auth-proof")]
[JsonDerivedType(typeof(AuthResult), "auth-result")]
[JsonDerivedType(typeof(SystemStats), "system-stats")]
[JsonDerivedType(typeof(SessionReady), "session-ready")]
[JsonDerivedType(typeof(MonitorLayout), "monitor-layout")]
[JsonDerivedType(typeof(SelectMonitor), "select-monitor")]
[JsonDerivedType(typeof(SetQuality), "set-quality")]
[JsonDerivedType(typeof(RequestKeyFrame), "request-keyframe")]
[JsonDerivedType(typeof(SetPrivacyMode), "set-privacy-mode")]
[JsonDerivedType(typeof(PermissionUpdate), "permission-update")]
[JsonDerivedType(typeof(Heartbeat), "heartbeat")]
[JsonDerivedType(typeof(SessionEnd), "session-end")]
[JsonDerivedType(typeof(ProtocolError), "error")]
[JsonDerivedType(typeof(RequestElevation), "request-elevation")]
[JsonDerivedType(typeof(ElevationResult), "elevation-result")]
[JsonDerivedType(typeof(RequestPrintToPdf), "print-to-pdf")]
[JsonDerivedType(typeof(HostNotice), "host-notice")]
[JsonDerivedType(typeof(RequestSecureAttention), "request-sas")]
[JsonDerivedType(typeof(RequestPowerAction), "request-power")]
[JsonDerivedType(typeof(RequestSwitchSides), "request-switch-sides")]
public abstract record ControlMessage;
