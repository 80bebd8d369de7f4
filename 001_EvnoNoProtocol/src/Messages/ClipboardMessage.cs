using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// Polymorphic envelope for the clipboard channel, dispatched on "kind" like
/// <see cref="ControlMessage"/>.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ClipboardText), "text")]
[JsonDerivedType(typeof(ClipboardImage), "image")]
[JsonDerivedType(typeof(ClipboardFileList), "file-list")]
[JsonDerivedType(typeof(ClipboardCleared), "cleared")]
[JsonDerivedType(typeof(ClipboardFilesAccept), "files-accept")]
[JsonDerivedType(typeof(ClipboardFilesReady), "files-ready")]
public abstract record ClipboardMessage;

/// <summary>Text copied on one side, for the other side's clipboard.</summary>
public sealed record ClipboardText : ClipboardMessage
{
    public required string Text { get; init; }
}
