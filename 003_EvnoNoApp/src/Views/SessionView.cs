using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvnoNo.App.ViewModels;
using EvnoNo.Protocol.Messages;
using KeyModifiers = Avalonia.Input.KeyModifiers;

namespace EvnoNo.App.Views;

/// <summary>
/// One open session tab shows the controlled device's remote desktop. While full screen, moving the
/// pointer into the top band (48px, or the toolbar's measured height plus a 20px margin once it is
/// visible) reveals the toolbar; it lingers ~1s after the pointer leaves it.
/// </summary>
public partial class SessionView : Avalonia.Controls.UserControl
{
    private static readonly TimeSpan ToolbarLinger = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ToolbarFirstLinger = TimeSpan.FromSeconds(2.5);

    private SessionWindowViewModel? _model;
    private Task? _pump;
    private readonly DispatcherTimer _toolbarTimer = new() { Interval = ToolbarFirstLinger };

    public SessionView()
    {
        InitializeComponent();
        // Two timings: entering full screen gives the toolbar ~2.5s; after that, leaving it lingers ~1s.
        // DataContext isn't set yet at construction, so hook in when it arrives.
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += (_, _) => AttachScreen();
        // Chat input sits inside the toolbar; the surface's own handler would grab Enter first.
        AddHandler(KeyDownEvent, OnChatKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnPointerMovedAnywhere, RoutingStrategies.Tunnel);
        _toolbarTimer.Tick += (_, _) =>
        {
            _toolbarTimer.Stop();
            var m = _model;
            // The tick hides nothing while the toolbar is pinned or under the pointer. It stays up
            // until a later move restarts the timer.
            if (m is not null && !m.ToolbarPinned && !IsPointerOverToolbar())
                m.ToolbarWanted = false;
        };
    }

    private void OnChatKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a plain Enter in the focused ChatDraft box is taken. Shift+Enter and keys in other
        // controls pass through.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift) || this.FindControl<TextBox>("ChatDraft") is not { IsFocused: true })
            return;
        if (_model?.SendChatCommand.CanExecute(null) ?? false)
            _model.SendChatCommand.Execute(null);
        // Handled even when the command can't run, so Enter never reaches the surface while the
        // chat box has focus.
        e.Handled = true;
    }

    // Hand this device's live Session to the surface; idempotent so repeated attaches are free.
    private void AttachScreen()
    {
        if (_model is not null && ScreenSurface is { } surf && !ReferenceEquals(surf.Session, _model.Session))
        {
            surf.Session = _model.Session;
            // Focus is posted at Input priority rather than set inline, so it runs after the
            // current attach pass.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => surf.Focus(), global::Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Falls back to a visual tree search when the name lookup finds nothing.
    /// </summary>
    public EvnoNo.App.Controls.RemoteScreenView? ScreenSurface =>
        this.FindControl<EvnoNo.App.Controls.RemoteScreenView>("Screen")
        ?? this.GetVisualDescendants().OfType<EvnoNo.App.Controls.RemoteScreenView>().FirstOrDefault();

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Returning for the same model keeps the handlers from subscribing twice.
        if (DataContext is not SessionWindowViewModel model || ReferenceEquals(model, _model))
            return;
        _model = model;
        model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SessionWindowViewModel.IsFullScreen) && model.IsFullScreen)
                Restart(ToolbarFirstLinger);
        };
        AttachScreen();
        model.Session.ElevationAnswered += (ElevationResult result) =>
            Dispatcher.UIThread.Post(() => model.ElevationMessage = result.Message);
        // Detach the input surface from the session once the session is over.
        model.SessionEnded += _ =>
            Dispatcher.UIThread.Post(() =>
            {
                var surf = ScreenSurface;
                if (surf is not null && ReferenceEquals(surf.Session, model.Session)) surf.Session = null;
            });
        // Start the protocol pump for this session.
        _pump = model.Session.RunAsync(CancellationToken.None);
    }

    private void OnPointerMovedAnywhere(object? sender, PointerEventArgs e)
    {
        var m = _model;
        if (m is null || !m.IsFullScreen || m.ToolbarPinned)
            return;
        // When the toolbar is visible, the band follows its height: a 50px toolbar gives 70px. It
        // falls back to 70 before layout, and to 48 while the toolbar is hidden.
        if (e.GetPosition(this).Y <= (m.IsFloatingToolbarVisible ? ToolbarHeight() : 48))
        {
            m.ToolbarWanted = true;
            Restart(ToolbarLinger);
        }
        else if (m.ToolbarWanted)
        {
            Restart(ToolbarLinger);
        }
    }

    private void Restart(TimeSpan linger)
    {
        // Stopping first makes Start begin a full new countdown with the new interval.
        _toolbarTimer.Stop();
        _toolbarTimer.Interval = linger;
        _toolbarTimer.Start();
    }

    private double ToolbarHeight() =>
        // 20 px under the toolbar so the overlay never covers the stream buttons.
        this.FindControl<Border>("FloatingToolbar") is { Bounds.Height: > 0 } toolbar
            ? toolbar.Bounds.Height + 20
            : 70;

    private bool IsPointerOverToolbar() => this.FindControl<Border>("FloatingToolbar") is { } toolbar && toolbar.IsPointerOver;

    public async Task CloseAsync()
    {
        var model = _model;
        if (model is null) return;
        // Clearing _model first makes a second CloseAsync return at once, and stops the timer tick
        // and the pointer handler from acting on this session.
        _model = null;
        // Release any modifiers held by the surface before the session is cleaned up.
        if (ScreenSurface is { } surface) surface.ReleaseModifiers();
        await model.CleanupAsync();
        if (_pump is not null)
        {
            // Waits at most 2s for the pump, and swallows timeout, cancellation and I/O errors, so
            // closing the tab always finishes even if the pump hangs or fails.
            try { await _pump.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or System.IO.IOException) { }
        }
    }
}
