namespace EvnoNo.App.ViewModels;

/// <summary>One workspace as the switcher and the manager list it.</summary>
public sealed class WorkspaceRowViewModel : ViewModelBase
{
    /// <summary>
    /// All values are init-only and raise no notifications, so a changed workspace needs a new row.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Role { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsOwner { get; init; }
    public int DeviceCount { get; init; }
    public int MemberCount { get; init; }
}
