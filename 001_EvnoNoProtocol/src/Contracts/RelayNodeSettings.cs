/*
 * Immutable record describing one relay node; strings default to empty, MaxSessions to zero and
 * Enabled to true.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record RelayNodeSettings
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;

    public string Region { get; init; } = string.Empty;

    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// An independent init value that is not derived from Key.
    /// </summary>
    public bool HasKey { get; init; }

    public int MaxSessions { get; init; }

    public bool Enabled { get; init; } = true;
}
