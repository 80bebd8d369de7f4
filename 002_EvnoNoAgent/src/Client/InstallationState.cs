/*
 * Immutable installation snapshot; the required init-only members make every creator set all four
 * values.
 */
namespace EvnoNo.Agent.Client;

public sealed record InstallationState
{
    public required bool IsInstalled { get; init; }
    public required string DefaultTargetDirectory { get; init; }
    public required string CurrentExecutable { get; init; }
    public required bool CanInstall { get; init; }
}
