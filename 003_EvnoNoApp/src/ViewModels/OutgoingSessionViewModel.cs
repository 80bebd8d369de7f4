using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.App.Converters;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Home's card for a session this machine has open to another one: who, its status line, how
/// long it has run, and the show / disconnect actions.
/// </summary>
public sealed partial class OutgoingSessionViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Taken when the card is built, so Duration counts from then, not from any start time the
    /// session keeps.
    /// </summary>
    private readonly DateTime _started = DateTime.UtcNow;
    private readonly DispatcherTimer _clock;

    public OutgoingSessionViewModel(SessionWindowViewModel session, string target)
    {
        Session = session;
        Target = target;
        // Removed in Dispose; until then the session holds a reference to this card through the
        // handler.
        Session.PropertyChanged += OnSessionChanged;
        // Duration is computed on read; the timer raises it each second.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => OnPropertyChanged(nameof(Duration)));
        _clock.Start();
    }

    public SessionWindowViewModel Session { get; }

    /// <summary>The ID or alias that was dialled.</summary>
    public string Target { get; }

    public string Title => Session.Title;

    public string StatusLine => Session.StatusLine;

    public string Initials => AppConverters.InitialsOf(Title);

    public string Duration => (DateTime.UtcNow - _started).ToString(@"hh\:mm\:ss");

    public event Action<OutgoingSessionViewModel>? ShowRequested;

    [RelayCommand]
    private void Show() => ShowRequested?.Invoke(this);

    [RelayCommand]
    private void Disconnect() => Session.DisconnectCommand.Execute(null);

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the session properties this card shows are forwarded; Initials follow Title, so
        // they are raised together.
        if (e.PropertyName is nameof(SessionWindowViewModel.Title))
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Initials));
        }
        else if (e.PropertyName is nameof(SessionWindowViewModel.StatusLine))
        {
            OnPropertyChanged(nameof(StatusLine));
        }
    }

    public void Dispose()
    {
        _clock.Stop();
        Session.PropertyChanged -= OnSessionChanged;
    }
}
