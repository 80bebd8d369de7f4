using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvnoNo.App.ViewModels;

/// <summary>Tab strip and current selection for the application's single session window.</summary>
public sealed partial class SessionHostViewModel : ViewModelBase
{
    public ObservableCollection<SessionWindowViewModel> Tabs { get; } = [];

    [ObservableProperty]
    private SessionWindowViewModel? _selected;

    /// <summary>Tabs are worth showing only once there is more than one session to switch between.</summary>
    public bool ShowTabs => Tabs.Count > 1;

    /// <summary>"N sessions open" chip beside the window controls; empty when there is only one.</summary>
    public string TabSummary => Tabs.Count <= 1 ? string.Empty : Localization.Localizer.Format("SessionsOpen", Tabs.Count);

    /// <summary>True while the selected session is full screen.</summary>
    public bool IsAnyFullScreen => Selected?.IsFullScreen == true;

    /// <summary>Raised when the last session tab closes, so the (otherwise empty) session window can close with it.</summary>
    public event Action? Emptied;

    [RelayCommand]
    private void NewConnection() => NewConnectionRequested?.Invoke();

    /// <summary>Raised just before a tab is removed from the collection.</summary>
    public event Action<SessionWindowViewModel>? TabClosing;

    /// <summary>The toolbar's New connection control, raised for the host to show the connect picker.</summary>
    public event Action? NewConnectionRequested;

    /// <summary>Called whenever the full-screen state may have changed, after which IsAnyFullScreen re-evaluates against the selected session.</summary>
    public void NotifyFullScreenChanged()
    {
        OnPropertyChanged(nameof(IsAnyFullScreen));
    }

    public void Add(SessionWindowViewModel session)
    {
        Tabs.Add(session);
        Selected = session;
        // ShowTabs and TabSummary derive from Tabs.Count. For example, three tabs give the
        // "SessionsOpen" text with 3, and one tab gives an empty summary.
        OnPropertyChanged(nameof(ShowTabs));
        OnPropertyChanged(nameof(TabSummary));
        session.CloseRequested += () => Close(session);
    }

    [RelayCommand]
    public void Close(SessionWindowViewModel session)
    {
        // Closing a tab that is not present is ignored, so a repeated CloseRequested or a second
        // Close does nothing.
        if (!Tabs.Contains(session))
        {
            return;
        }

        // Handlers run while the tab is still in Tabs.
        TabClosing?.Invoke(session);
        Tabs.Remove(session);
        OnPropertyChanged(nameof(ShowTabs));
        OnPropertyChanged(nameof(TabSummary));
        // Selection moves to the last remaining tab, not to a neighbour of the closed one.
        Selected = Tabs.Count > 0 ? Tabs[^1] : null;
        // Emptied is raised after Selected has become null.
        if (Tabs.Count == 0)
        {
            Emptied?.Invoke();
        }
    }
}
