/*
 * Wraps a running ViewerSession with a bindable title and status line for the view, and offers a
 * command that ends the session with a fixed reason.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Session;

namespace EvnoNo.App.ViewModels;

public sealed partial class ActiveSessionViewModel : ViewModelBase
{
    public ActiveSessionViewModel(ViewerSession session, string title)
    {
        _title = title;
        // The status line starts empty rather than null, so bindings have text before any status
        // is set.
        _statusLine = string.Empty;
        Session = session;
    }

    public ViewerSession Session { get; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _statusLine;

    [RelayCommand]
    public Task DisconnectAsync() => Session.EndAsync("Closed by the viewer.");
}
