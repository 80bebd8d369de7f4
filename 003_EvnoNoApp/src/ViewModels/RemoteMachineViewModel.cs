/*
 * Holds the bindable state of one remote machine; CommunityToolkit generates a public property
 * from each [ObservableProperty] field that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvnoNo.App.ViewModels;

public sealed partial class RemoteMachineViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _target = string.Empty;

    [ObservableProperty]
    private string _subtitle = string.Empty;

    /// <summary>
    /// Must be set at creation, cannot change afterwards, and raises no change notification.
    /// </summary>
    public required string Source { get; init; }

    [ObservableProperty]
    private bool _isOnline;

    [ObservableProperty]
    private bool _isFavourite;

    [ObservableProperty]
    private string? _thumbnailPath;

    [ObservableProperty]
    private string? _macAddress;
}
