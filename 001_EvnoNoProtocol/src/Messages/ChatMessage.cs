using System;
namespace EvnoNo.Protocol.Messages;
/// <summary>
/// A short text message exchanged over the control stream.
/// </summary>
/// <param name="Sender">Display name of the sender.</param>
/// <param name="Text">Message body.</param>
public sealed record ChatMessage
{
    public required string Sender { get; init; }

    /// <summary>
    /// Required at construction, like Sender; an empty string still satisfies the requirement.
    /// </summary>
    public required string Text { get; init; }

    /// <remarks>
    /// Stamped with the current time when the message is created.
    /// </remarks>
    public long SentAtUnixMs { get; init; } =
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
