using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using EvnoNo.App.ViewModels;
using Key = Avalonia.Input.Key;
namespace EvnoNo.App.Views;
public partial class SessionWindow : Window
{
    private SessionHostViewModel? _host;
    private SessionWindowViewModel? _watched;
    /// <summary>Hosted-tab flow: the “+” button inside this window.</summary>
    public event System.Action? NewConnectionRequested;
    public SessionWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Closing += OnClosing;
        // Tunnel, so F11 and Esc reach the window before the remote screen sends them on.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        Opened += (_, _) => FitToScreen();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                ApplyBackgroundRate(WindowState == WindowState.Minimized);
            }
        };
    }
    /// <summary>
    /// A session about to be joined again from Home gives up full screen, so the main window and
    /// its progress can be seen.
    /// </summary>
    public static void ArrangeUnlock(SessionWindowViewModel session) => session.IsFullScreen = false;
    /// <summary>A minimized window switches its sessions to the background rate.</summary>
    private void ApplyBackgroundRate(bool background)
    {
        if (_host is null)
        {
            return;
        }
        foreach (var tab in _host.Tabs)
        {
            tab.SetBackgroundAsync(background);
        }
    }
    /// <summary>
    /// Keeps the window inside the screen it is shown on: the size is fitted
    /// per DPI scale of the current screen and the window is centred in its
    /// work area.
    /// </summary>
    private void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            return;
        }
        // A scaling of zero or less is treated as 1 so the divisions stay finite.
        var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
        var work = screen.WorkingArea;
        var availW = work.Width / scale;
        var availH = work.Height / scale;
        // 92% of the work area, clamped to [MinWidth/MinHeight, available].
        var fitW = Math.Min(Math.Max(MinWidth, availW * 0.92), availW);
        var fitH = Math.Min(Math.Max(MinHeight, availH * 0.92), availH);
        Width = fitW;
        Height = fitH;
        // Width and Height are in scaled units but WorkingArea is in pixels. At scale 1.5 with a
        // 1920x1040 work area: available 1280x693.3, fit 1177.6x637.9, pixels 1766.4x956.8, offset
        // (76, 41).
        var fitPxW = fitW * scale;
        var fitPxH = fitH * scale;
        Position = new PixelPoint(
            work.X + (int)Math.Max(0, (work.Width - fitPxW) / 2),
            work.Y + (int)Math.Max(0, (work.Height - fitPxH) / 2));
    }
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Setting the same host again returns here, so its handlers are not subscribed twice.
        if (DataContext is not SessionHostViewModel host || ReferenceEquals(host, _host))
        {
            return;
        }
        _host = host;
        host.TabClosing += session => _ = CloseSessionAsync(session);
        host.Emptied += Close;
        host.NewConnectionRequested += () => NewConnectionRequested?.Invoke();
        host.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SessionHostViewModel.Selected))
            {
                Watch(host.Selected);
            }
        };
        Watch(host.Selected);
    }
    private void Watch(SessionWindowViewModel? session)
    {
        // Only the selected tab drives full screen; the previous one is unsubscribed first.
        if (_watched is not null)
        {
            _watched.PropertyChanged -= OnSessionPropertyChanged;
        }
        _watched = session;
        if (_watched is not null)
        {
            _watched.PropertyChanged += OnSessionPropertyChanged;
            // A newly selected tab brings its own full-screen state with it.
            ApplyFullScreen(_watched.IsFullScreen);
        }
    }
    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionWindowViewModel.IsFullScreen)
            && sender is SessionWindowViewModel session)
        {
            ApplyFullScreen(session.IsFullScreen);
        }
    }
    private void ApplyFullScreen(bool full)
    {
        WindowState = full ? WindowState.FullScreen : WindowState.Normal;
        _host?.NotifyFullScreenChanged();
    }
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var session = _host?.Selected;
        if (session is null)
        {
            return;
        }
        if (e.Key == Key.F11)
        {
            session.IsFullScreen = !session.IsFullScreen;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && session.IsFullScreen)
        {
            session.IsFullScreen = false;
            e.Handled = true;
        }
    }
    /// <summary>
    /// Closes the window's session. The view is found in the tree; without
    /// a live view (window already tearing down) the bare session cleanup
    /// is the fallback.
    /// </summary>
    private async Task CloseSessionAsync(SessionWindowViewModel session)
    {
        foreach (var view in this.GetVisualDescendants().OfType<SessionView>())
        {
            if (view.DataContext == session)
            {
                await view.CloseAsync();
                return;
            }
        }
        await session.CleanupAsync();
    }
    /// <summary>
    /// Window ×: close every tab first — the transport must be disconnected
    /// before the window actually goes, and the host knows nothing about
    /// windows.
    ///
    /// The host is detached up front, so a re-entry through
    /// <c>Emptied → Close()</c> sees an empty window and closes plainly.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_host is null || _host.Tabs.Count == 0)
        {
            return;
        }
        // Closing is cancelled because sessions close asynchronously; the window may only go once
        // every transport has been disconnected.
        e.Cancel = true;
        var host = _host;
        // Detaching before any await makes the re-entry from Emptied and the final Close() below
        // pass the early return, so the window then closes without cancelling.
        _host = null;
        // Iterates a copy, so the tabs collection can change while each session closes.
        foreach (var session in host.Tabs.ToList())
        {
            await CloseSessionAsync(session);
        }
        host.Tabs.Clear();
        // Re-enters OnClosing with _host null, which now lets the close go through.
        Close();
    }
}
