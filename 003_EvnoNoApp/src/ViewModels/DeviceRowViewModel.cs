/*
 * Holds one device's details as a bindable row. Id and IsSelf are fixed once the object is built,
 * while each ObservableProperty field gets a generated public property that raises change
 * notification when set, so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvnoNo.App.ViewModels;

public sealed partial class DeviceRowViewModel : ViewModelBase
{
    /// <summary>
    /// Being required, every object initializer must set Id, so no row exists without one.
    /// </summary>
    public required string Id { get; init; }

    public bool IsSelf { get; init; }

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _machineName = string.Empty;

    [ObservableProperty]
    private string _numericId = string.Empty;

    [ObservableProperty]
    private string _platform = string.Empty;

    [ObservableProperty]
    private string _fingerprint = string.Empty;

    [ObservableProperty]
    private bool _isOnline;

    [ObservableProperty]
    private bool _unattendedEnabled;

    [ObservableProperty]
    private DateTimeOffset? _lastSeenAt;

    [ObservableProperty]
    private bool _isFavourite;

    [ObservableProperty]
    private string? _macAddress;

    [ObservableProperty]
    private string? _notes;
}
