using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.App.Converters;
using EvnoNo.Agent.Session;
using EvnoNo.App.Localization;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Home's card for somebody connected to this machine: who, from where, what is moving and for
/// how long, with chat and end-session.
/// </summary>
public sealed partial class IncomingSessionViewModel : ViewModelBase, IDisposable
{
    private readonly DispatcherTimer _clock;
    private long _lastBytes;

    [ObservableProperty] private bool _isNetworkActive;
    [ObservableProperty] private string _networkRate = "—";
    [ObservableProperty] private bool _isDiskActive;
    [ObservableProperty] private string _diskRate = "—";

    public IncomingSessionViewModel(HostSession session)
    {
        Session = session;
        _lastBytes = session.BytesSent + session.BytesReceived;
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick());
        _clock.Start();
    }

    public HostSession Session { get; }

    /// <summary>Raised for "Chat"; the window that shows it belongs to the view.</summary>
    public event Action<IncomingSessionViewModel>? ChatRequested;

    public string DisplayName => string.IsNullOrWhiteSpace(Session.ViewerName) ? "?" : Session.ViewerName;

    public string Initials => AppConverters.InitialsOf(DisplayName);

    public string? RemoteAddress => Session.RemoteAddress;

    public string StatusDetail => Session.ViewerEmail ?? Localizer.Get("ConsentAccepted");

    public string SessionDuration => (DateTimeOffset.UtcNow - Session.StartedAt).ToString(@"hh\:mm\:ss");

    private void Tick()
    {
        // The link rate is what this second moved both ways; the disk rate is this machine's own.
        var bytes = Session.BytesSent + Session.BytesReceived;
        var rate = Math.Max(0, bytes - _lastBytes);
        _lastBytes = bytes;
        IsNetworkActive = rate > 0;
        NetworkRate = IsNetworkActive ? SessionWindowViewModel.Rate(rate) : "—";
        var disk = Session.LastStats?.DiskBytesPerSecond ?? 0;
        IsDiskActive = disk > 0;
        DiskRate = IsDiskActive ? SessionWindowViewModel.Rate(disk) : "—";
        OnPropertyChanged(nameof(SessionDuration));
    }

    [RelayCommand]
    private void OpenChat() => ChatRequested?.Invoke(this);

    [RelayCommand]
    private Task EndSessionAsync() => Session.EndAsync(Localizer.Get("ConsentEndedHere"));

    public void Dispose() => _clock.Stop();
}
