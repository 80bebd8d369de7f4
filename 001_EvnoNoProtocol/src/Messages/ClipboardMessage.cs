using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// Polymorphic envelope for the clipboard channel, dispatched on "kind" like
/// <see cref="ControlMessage"/>.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ClipboardImage), "image")]
[JsonDerivedType(typeof(ClipboardFileList), "file-list")]
[JsonDerivedType(typeof(ClipboardCleared), "cleared")]
[JsonDerivedType(typeof(ClipboardFilesAccept), "files-accept")]
[JsonDerivedType(typeof(ClipboardFilesReady), "files-ready")]
public abstract record ClipboardMessage;
