using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using EvnoNo.App.Localization;
using EvnoNo.App.Models;
using EvnoNo.App.ViewModels;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Client;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.App.Views;

public partial class MainWindow : Window
{
    private ShellViewModel? _shell;
    private SessionWindow? _sessions;
    private bool _closeForReal;
    private readonly Dictionary<HostSession, ChatWindow> _chats = new();
    private readonly Dictionary<HostSession, ChatWindowViewModel> _chatModels = new();

    public MainWindow()
    {
        InitializeComponent();
        // Hands this window's storage provider to the static UiErrorHandling class.
        UiErrorHandling.StorageProvider = StorageProvider;
        DataContextChanged += OnDataContextChanged;
        Opened += OnOpened;
        Closing += OnClosing;
    }

    private void AttachChat(HostSession session, ShellViewModel shell)
    {
        session.PermissionsChanged += _ => Dispatcher.UIThread.Post(() => shell.TrackIncoming(session));
        // The session may have raised its first PermissionsChanged before this post ran.
        shell.TrackIncoming(session);
        var model = new ChatWindowViewModel(session, shell.Settings.ResolveDisplayName());
        // Kept so "Open chat" on the tile can show a chat before any message has arrived; removed
        // again when the session ends.
        _chatModels[session] = model;
        session.ChatReceived += message => Dispatcher.UIThread.Post(() =>
        {
            model.Receive(message);
            ShowChat(session, model);
        });
        void OnEnded(HostSession ended, string reason) => Dispatcher.UIThread.Post(() =>
        {
            // Every started host session adds its own handler to this one shared event, so each
            // handler sees every end and acts only for its own session, then removes itself.
            if (!ReferenceEquals(ended, session))
            {
                return;
            }

            shell.Agent.HostSessionEnded -= OnEnded;
            shell.UntrackIncoming(session);
            model.Close(reason);
            _chatModels.Remove(session);
            // A hidden chat window goes now; an open one stays to show the reason until closed.
            if (_chats.Remove(session, out var chat) && !chat.IsVisible)
            {
                chat.Close();
            }

            // A user-initiated end (the viewer hung up, or this machine did) needs no comment.
            if (session.EndKind is SessionEndKind.PeerHungUp or SessionEndKind.LocalHungUp)
            {
                return;
            }
            var (title, text) = SessionEndText.For(session.EndKind, reason, session.ViewerName);
            NoticeWindow.Show(title, text);
        });
        shell.Agent.HostSessionEnded += OnEnded;
    }

    private void ShowChat(HostSession session, ChatWindowViewModel model)
    {
        // One chat window per session, created on the first message or request. Closing it only
        // hides it while the session lasts, so it stays in _chats and the same window and model
        // are shown again later.
        if (!_chats.TryGetValue(session, out var window))
        {
            window = new ChatWindow(model);
            _chats[session] = window;
            window.Closing += (_, e) =>
            {
                // Once the session has ended and left _chats, the window really closes.
                if (!_chats.ContainsKey(session))
                {
                    return;
                }

                e.Cancel = true;
                window.Hide();
            };
            window.Show();
            return;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        window.Activate();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not ShellViewModel shell)
        {
            return;
        }

        _shell = shell;
        shell.Home.SessionOpened += OpenSessionWindow;
        // Remote control from the Support console if the "Switch sides" button is used.
        shell.Agent.SwitchSidesRequested += (numericId, name) => Dispatcher.UIThread.Post(async () =>
        {
            // The window may be hidden in the tray, so it is shown before the reconnect, and any
            // old error is cleared first.
            if (!IsVisible)
            {
                Show();
            }
            Activate();
            shell.Navigate(ShellPage.Home);
            shell.Home.Error = null;
            await shell.Home.ReconnectAsync(numericId);
        });
        // A console tunnel was opened on this machine; tell the user.
        shell.Agent.TunnelOpened += target => Dispatcher.UIThread.Post(() =>
        {
            NoticeWindow.Show(Localizer.Get("TunnelTitle"), Localizer.Format("TunnelOpenedHere", target));
        });
        shell.Home.CopyRequested += CopyToClipboard;
        shell.SettingsPage.ThemeChanged += ApplyTheme;
        shell.RecordingsPage.PlayRequested += OpenPlayerWindow;
        shell.InvitationsPage.CopyRequested += CopyToClipboard;

        // Reads the clipboard on demand.
        shell.ClipboardReader = async () => await (Clipboard?.TryGetTextAsync() ?? Task.FromResult<string?>(null));

        // The agent asks through this delegate whether the user can see the window; hidden to tray
        // and minimised both count as not visible. The agent asks from its own thread, and the
        // window's properties are read on the UI thread.
        shell.Agent.IsWindowVisible = () => Dispatcher.UIThread.Invoke(() => IsVisible && WindowState != WindowState.Minimized);
        FitToScreen();

        shell.ConsentPromptRequested += prompt => Dispatcher.UIThread.Post(() =>
            new ConsentWindow(prompt).Show());
        // Bring the session window forward on the card's tab.
        shell.OutgoingShowRequested += card => Dispatcher.UIThread.Post(() =>
        {
            var existing = _sessions;
            if (existing is null)
            {
                return;
            }

            if (!existing.IsVisible)
            {
                existing.Show();
            }
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }
            existing.Activate();
            // A card whose tab was already closed only brings the window forward.
            if (existing.DataContext is SessionHostViewModel host && host.Tabs.Contains(card.Session))
            {
                host.Selected = card.Session;
            }
        });
        // "Open chat" on the tile opens the chat; chats arrive on their own already.
        shell.IncomingChatRequested += card => Dispatcher.UIThread.Post(() =>
        {
            // A session that has already ended has no model left, so the request does nothing.
            if (_chatModels.TryGetValue(card.Session, out var model))
            {
                ShowChat(card.Session, model);
            }
        });
        shell.Agent.HostSessionStarted += session => Dispatcher.UIThread.Post(() => AttachChat(session, shell));
        shell.WindowActivationRequested += () => Dispatcher.UIThread.Post(() =>
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            // Hidden in the tray, the window is shown first; a prompt the link raises is in it.
            Show();
            Activate();
        });

        // A link handed off by a duplicate launch or a second instance lands in this window.
        if (Program.Instance is { } instance)
        {
            // Messages that ProtocolHandler cannot parse are dropped.
            instance.MessageReceived += message => Dispatcher.UIThread.Post(() =>
            {
                if (ProtocolHandler.TryParse(message, out var request))
                {
                    shell.HandleLink(request);
                }
            });
        }
        // A link this process was started with on the command line.
        if (Program.Launch is { } startupLink)
        {
            // Handled after the subscriptions above, so anything the link raises through them
            // already has a handler.
            shell.HandleLink(startupLink);
        }

        // Applied once from saved settings; later changes arrive through ThemeChanged.
        ApplyTheme(shell.Settings.DarkTheme);
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Opened is raised again each time the window comes back from the tray; the server is
        // contacted only the first time.
        Opened -= OnOpened;
        // Registration and the identity refresh wait until the server has been contacted.
        if (_shell is not null)
        {
            await _shell.InitialiseAsync();
            _shell.StartRegistration();
            _shell.Home.RefreshIdentity();
        }
    }

    // Set once the shell shuts the real connection down, so the window is allowed to
    // close and the app can exit.
    public void AllowClose() => _closeForReal = true;

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_shell is null)
        {
            return;
        }

        // Unless the user really asked to quit, the close button only hides the window
        // while minimising to tray is on, so the agent keeps running.
        if (!_closeForReal && _shell.Settings.MinimiseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // A real shutdown: let the async shell teardown finish before closing for good.
        if (!e.IsProgrammatic)
        {
            e.Cancel = true;
            await _shell.ShutdownAsync();
            // Clearing _shell makes the Closing raised by the Close() below return at the null
            // check, so shutdown runs only once.
            _shell = null;
            _closeForReal = true;
            Close();
        }
    }

    private void OpenPlayerWindow(RecordingInfo info) => new PlayerWindow(info).Show();

    // Decoded frames are large byte arrays, so force a full, blocking, compacting collection,
    // large object heap included.
    private static void ReleaseSessionMemory()
    {
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>
    /// Releases what ended sessions left behind once things have settled: the session window's
    /// own teardown finishes first, then the memory is compacted.
    /// </summary>
    private static async Task ReleaseWhenSettledAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            ReleaseSessionMemory();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The Transfers page stops following a session that has ended.</summary>
    private void StopUnderstandingTransfers(SessionWindowViewModel model)
    {
        // Only the session the page follows lets it go; another tab's session keeps its file pane.
        if (_shell is { } shell && shell.TransfersPage.Session == model.Session) shell.TransfersPage.Detach();
    }

    /// <summary>In debug builds, writes where the session window was placed, for layout work.</summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void OpenArrangeDebug(SessionWindow window)
    {
        System.Diagnostics.Trace.WriteLine(
            $"Session window at {window.Position}, {window.Width}x{window.Height}, {window.WindowState}; main window at {Position}");
    }

    private void ApplyTheme(bool dark)
    {
        var variant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
        if (Avalonia.Application.Current is { } application)
        {
            application.RequestedThemeVariant = variant;
        }
        RequestedThemeVariant = variant;
    }

    public void CopyText(string text) => CopyToClipboard(text);

    private void FitToScreen()
    {
        // Before the window is placed it may have no screen of its own; with no screen at all the
        // size is left as it is.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            return;
        }

        // Clamp to roughly ¾ of the working area so the window never spawns wider or
        // taller than the screen it opens on.
        var work = screen.WorkingArea;
        var scale = screen.Scaling;
        // WorkingArea is in physical pixels and Width in device-independent units, hence the
        // division: 2560x1440 at scaling 1.5 is about 1707x960, so the cap is about 1280x720.
        var maxWidth = work.Width / scale * 0.75;
        var maxHeight = work.Height / scale * 0.75;

        if (Width > maxWidth)
        {
            // MinWidth and MinHeight still win over the cap on a very small screen.
            Width = Math.Max(MinWidth, maxWidth);
        }
        if (Height > maxHeight)
        {
            Height = Math.Max(MinHeight, maxHeight);
        }
    }

    private async void CopyToClipboard(string text)
    {
        // Without a clipboard the text is silently not copied.
        if (Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    private void OpenSessionWindow(ViewerSession session, string title)
    {
        if (_shell is null)
        {
            return;
        }

        var model = new SessionWindowViewModel(session, title, _shell)
        {
            AddressBookTarget = _shell.Home.LastConnectedTarget
        };

        // What belongs to the session itself is wired for every session, whether it opens the
        // window or lands as another tab there.
        model.RetryRequested += target => { _shell?.Connectivity.Nudge(); _shell?.Home.ReconnectAsync(target); };
        // The session asked for more rights than it has: wait for the host's elevated instance,
        // counting attempts in this window, and say so when it does not come back.
        model.ElevationReconnectRequested += target => Dispatcher.UIThread.Post(async () =>
        {
            SessionWindow.ArrangeUnlock(model);
            if (await _shell!.Home.ReconnectAfterElevationAsync(target, model.ShowElevationWait))
            {
                model.CloseAfterElevation();
            }
            else
            {
                model.ShowElevationFailed();
            }
        });
        // The link itself was lost: reconnect in the background.
        model.DropReconnectRequested += target => Dispatcher.UIThread.Post(async () =>
        {
            SessionWindow.ArrangeUnlock(model);
            await _shell!.Home.ReconnectAsync(target);
            // A reconnect that did not get through says why, instead of reconnecting for ever.
            if (_shell.Home.Error is { } error) model.ShowDropFailed(error);
        });
        _shell.TrackOutgoing(model, _shell.Home.LastConnectedTarget);
        model.SessionEnded += reason => Dispatcher.UIThread.Post(() =>
        {
            _shell?.UntrackOutgoing(model);
            StopUnderstandingTransfers(model);
            // The remote side may have replaced its own screen for this session; put it back.
            _ = model.Session.SetPrivacyModeAsync(blankScreen: false, blockInput: false, lockOnDisconnect: false);
            // A session that has ended cannot hold a streaming link open.
            _shell?.Connectivity.Nudge();
            // The window outlives every session it has ever shown: the user can close a
            // tab and open a dozen more without ever closing the window. Without this the
            // memory from the first one stays until they remember to restart the app.
            _ = ReleaseWhenSettledAsync(CancellationToken.None);
        });
        _shell.TransfersPage.Attach(session, title);
        // The far end went away without a clean close — say which, rather than just vanishing.
        session.Ended += reason => Dispatcher.UIThread.Post(() =>
        {
            // An end the user asked for shows no notice; otherwise the text depends on whether the
            // session ever connected.
            // The host's reason is worded for its own side ("Ended from this machine."): an end
            // the other side asked for is told in this side's words, as the session's own view does.
            if (!model.IsCancellationRequested && model.Session.EndKind is SessionEndKind.PeerHungUp)
            {
                var (title, text) = SessionEndText.For(SessionEndKind.PeerHungUp, reason ?? string.Empty, model.Session.Ready?.HostName ?? model.Title);
                NoticeWindow.Show(title, text);
            }
            else if (!model.IsCancellationRequested)
            {
                NoticeWindow.Show(model.Session.Ready is not null
                    ? Localizer.Get("Disconnected")
                    : Localizer.Get("CouldNotConnect"), reason);
            }
        });

        // Reuse the one session window if it is already open: a second connection lands as
        // another tab there rather than as a window of its own.
        if (_sessions is { } existing && existing.DataContext is SessionHostViewModel existingHost)
        {
            existingHost.Add(model);
            existing.Activate();
            return;
        }

        var host = new SessionHostViewModel();
        host.Add(model);
        var window = new SessionWindow { DataContext = host };
        _sessions = window;
        window.Opened += (_, _) =>
        {
            OpenArrangeDebug(window);
        };
        if (window.IsVisible)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
        window.NewConnectionRequested += () =>
        {
            // The connect picker is Home, in this window.
            Show();
            Activate();
            _shell?.Navigate(ShellPage.Home);
        };
        window.Closed += (_, _) =>
        {
            // The console process stays alive (minimize to tray) after these windows
            // close, so anything those sessions or their streams built up has to be
            // released again rather than waiting for a garbage collection that may
            // never come while the user is still in the app.
            _ = ReleaseWhenSettledAsync(CancellationToken.None);
            // Cleared so the next connection builds a fresh window and tile requests in between do
            // nothing.
            _sessions = null;
        };

        // Only a newly created window starts full screen; a reused one keeps its state.
        if (_shell.Settings.StartSessionsFullScreen)
        {
            window.WindowState = WindowState.FullScreen;
        }

        window.Show();
    }
}
