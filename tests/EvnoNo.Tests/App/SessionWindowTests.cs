using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using EvnoNo.Agent.Session;
using EvnoNo.App.Controls;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;
using EvnoNo.App.Views;
using EvnoNo.Protocol.Messages;
using EvnoNo.Tests.Desktop;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>
/// Two instances of the app, each with its own data folder, the host on the tests' Xvfb display:
/// Home connects, the host's consent prompt answers, and the session window drives the session.
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class SessionWindowTests(DesktopDisplay display)
{
    /// <summary>The host hosting without a one-time password, so the person there is asked.</summary>
    private static void AskTheHost(EvnoNo.Agent.Client.AgentSettings settings) => settings.SessionPasswordEnabled = false;

    /// <summary>Connects from the viewer's Home page; the window model as MainWindow builds it, or null.</summary>
    private static async Task<SessionWindowViewModel?> ConnectAsync(AppHarness viewer, string target, SessionHostViewModel? tabs = null)
    {
        // This is set only if Home raises SessionOpened during this connect. A refused or failed
        // connect leaves it null.
        SessionWindowViewModel? window = null;
        void Open(EvnoNo.Agent.Session.ViewerSession session, string title)
        {
            window = new SessionWindowViewModel(session, title, viewer.Shell) { AddressBookTarget = target };
            // As MainWindow does, a tab in the open session window.
            tabs?.Add(window);
            // SessionView starts the session's pump when the tab is shown.
            _ = session.RunAsync(CancellationToken.None);
        }

        // The handler is attached for this one connect and removed afterwards, so a later connect
        // in the same test does not build a second window through it.
        viewer.Shell.Home.SessionOpened += Open;
        viewer.Shell.Home.TargetId = target;
        await viewer.Shell.Home.ConnectToTypedCommand.ExecuteAsync(null);
        viewer.Shell.Home.SessionOpened -= Open;
        return window;
    }

    /// <summary>
    /// Polls every 20 ms and gives up after a little over ten seconds of delays, naming what it
    /// waited for.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, string what)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(20, TestContext.Current.CancellationToken);
        }
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task TheSessionWindowShowsTheHostAndItsToolsAnswerAsTheHostAllowed()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        await host.Shell.ToggleHostingAsync();
        // The person at the host lets the viewer in without files.
        ConsentPromptViewModel? prompt = null;
        // Grants are set before Accept, which answers with whatever the prompt holds at that
        // moment.
        host.Shell.ConsentPromptRequested += request =>
        {
            prompt = request;
            request.GrantFiles = false;
            request.AcceptCommand.Execute(null);
        };
        // Continuations are queued instead of running on the thread that sets the result, so that
        // thread never runs the test's code inline.
        var chat = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        HostSession? hosted = null;
        host.Shell.Agent.HostSessionStarted += session =>
        {
            hosted = session;
            // TrySetResult is used so that a second message does not throw, as SetResult would.
            session.ChatReceived += message => chat.TrySetResult(message);
        };
        // The host display gets something to capture before the viewer connects.
        display.X.FillRectangle(0, 0, 320, 240, 0x00FF00);

        await using var viewer = await AppHarness.StartAsync(server, "viewer");
        var window = await ConnectAsync(viewer, host.Shell.NumericId);

        Assert.NotNull(window);
        // The prompt names the connecting machine by the viewer's display name.
        Assert.Equal("viewer", prompt!.Name);
        // IsConnecting stays set until the first picture arrives.
        await UntilAsync(() => !window.IsConnecting, "the first picture");
        Assert.True(window.IsConnected);
        Assert.Equal((320, 240), (window.Session.Decoder.Width, window.Session.Decoder.Height));
        // Direct connections are off on both sides, so the session goes through the relay.
        await UntilAsync(() => window.StatusLine.StartsWith(Localizer.Get("TransportRelay")), "the status line");
        Assert.True(window.CanControl);
        Assert.False(window.CanTransferFiles);

        // Files were not granted: the panel stays shut and says why.
        await window.ToggleFilesCommand.ExecuteAsync(null);
        Assert.False(window.IsFilesOpen);
        // A refused tool leaves its permission's name on the status line.
        Assert.Equal(Localizer.Get("PermFiles"), window.StatusLine);

        window.ChatDraft = "hello from the viewer";
        await window.SendChatCommand.ExecuteAsync(null);
        var said = await chat.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("viewer", "hello from the viewer"), (said.Sender, said.Text));
        // The host answers from its chat window; the viewer's chat panel opens with it.
        var hostChat = new ChatWindowViewModel(hosted!, "host") { Draft = "hello back" };
        await hostChat.SendCommand.ExecuteAsync(null);
        await UntilAsync(() => window.Chat.Count == 2, "the answer");
        Assert.Equal(("host", "hello back"), (window.Chat[1].Sender, window.Chat[1].Text));
        Assert.True(window.IsChatOpen);

        // "Paste from clipboard" sends this machine's text; an empty clipboard sends nothing.
        Assert.True(window.Session.IsClipboardShared);
        // The clipboard reader is swapped out so the test never reads the machine's real
        // clipboard.
        viewer.Shell.ClipboardReader = () => Task.FromResult<string?>(null);
        await window.PasteClipboardCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("ClipboardEmpty"), window.StatusLine);
        viewer.Shell.ClipboardReader = () => Task.FromResult<string?>("copied on the viewer");
        await window.PasteClipboardCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("ClipboardSent"), window.StatusLine);

        await window.ScreenshotCommand.ExecuteAsync(null);
        Assert.True(File.Exists(window.LastScreenshot));
        // The screenshot is written to a real file, so it is removed here.
        File.Delete(window.LastScreenshot!);

        window.AskRestartCommand.Execute(null);
        Assert.True(window.IsPowerConfirmOpen);
        // Asking to restart only opens a confirmation that names the window's title.
        Assert.Equal(Localizer.Format("ConfirmRestart", window.Title), window.PowerConfirmText);
        window.CancelPowerCommand.Execute(null);
        Assert.False(window.IsPowerConfirmOpen);

        var closed = false;
        window.CloseRequested += () => closed = true;
        // Disconnect asks the window to close and cancels the session. The host then drops its
        // side.
        await window.DisconnectCommand.ExecuteAsync(null);
        Assert.True(closed);
        Assert.True(window.IsCancellationRequested);
        await UntilAsync(() => host.Shell.Agent.ActiveHostSessions.Count == 0, "the host's end");
        await window.CleanupAsync();
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task AnInvitedMachineAcceptsAndConnectsBackWhichIsRecordedAndLogged()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        Assert.Null(await host.RegisterAsync("kai@example.test"));
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request => request.AcceptCommand.Execute(null);
        await using var invited = await AppHarness.StartAsync(server, "invited");
        SessionWindowViewModel? window = null;
        invited.Shell.Home.SessionOpened += (session, title) =>
        {
            window = new SessionWindowViewModel(session, title, invited.Shell);
            _ = session.RunAsync(CancellationToken.None);
        };

        host.Shell.InviteToSessionCommand.Execute(null);
        var invite = Assert.IsType<InviteSessionViewModel>(host.Shell.Modal);
        // Sending with no target fails at once and names the missing target.
        await invite.SendCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("InviteNeedsTarget"), invite.ErrorMessage);
        invite.Target = invited.Shell.NumericId;
        invite.SelectedProfileIndex = 2; // view only
        Assert.False(invite.AllowControl);
        await invite.SendCommand.ExecuteAsync(null);
        Assert.Null(invite.ErrorMessage);
        Assert.NotNull(invite.SuccessMessage);

        // The invitation arrives as a modal on the invited machine.
        await UntilAsync(() => invited.Shell.Modal is InvitationPromptViewModel, "the invitation");
        var prompt = (InvitationPromptViewModel)invited.Shell.Modal!;
        Assert.Contains(host.Shell.NumericId, prompt.Subtitle);
        // The view-only profile grants none of the tools, so the prompt lists no grants.
        Assert.Equal(Localizer.Get("PermNone"), prompt.GrantsText);
        prompt.AcceptCommand.Execute(null);
        // Accepting makes the invited machine connect back to the host, so its own Home opens the
        // session as the viewer.
        await UntilAsync(() => window is not null, "the connection back");
        await UntilAsync(() => !window!.IsConnecting, "the first picture");

        // Recorded by hand, then found on the Recordings page.
        await window!.ToggleRecordingCommand.ExecuteAsync(null);
        Assert.True(window.IsRecording);
        // This lets the recording run for a short while before it is stopped.
        await Task.Delay(300, TestContext.Current.CancellationToken);
        await window.ToggleRecordingCommand.ExecuteAsync(null);
        invited.Shell.NavigateCommand.Execute(ShellPage.Recordings);
        var recording = Assert.Single(invited.Shell.RecordingsPage.Recordings);
        Assert.Contains("host", recording.SourceLabel);
        string? played = null;
        invited.Shell.RecordingsPage.PlayRequested += info => played = info.FilePath;
        invited.Shell.RecordingsPage.PlayCommand.Execute(recording);
        // Play only hands the file to whoever listens, and the test is that listener.
        Assert.Equal(recording.Info.FilePath, played);
        invited.Shell.RecordingsPage.DeleteCommand.Execute(recording);
        // Deleting the only recording leaves the page empty.
        Assert.True(invited.Shell.RecordingsPage.IsEmpty);

        await window.DisconnectCommand.ExecuteAsync(null);
        await window.CleanupAsync();
        await UntilAsync(() => host.Shell.Agent.ActiveHostSessions.Count == 0, "the host's end");
        // The history is read only after the host's session has ended, so the logged row is
        // complete.
        await host.Shell.HistoryPage.RefreshAsync();
        Assert.False(host.Shell.HistoryPage.IsEmpty);
        Assert.Equal(1, host.Shell.HistoryPage.ItemCount);
        Assert.Equal("host", host.Shell.HistoryPage.Rows[0].DisplayName);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ADirectSessionIsInTheHistoryAsDirectWithItsEnd()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", settings =>
        {
            // Both ends allow direct connections, so the session can go direct.
            AskTheHost(settings);
            settings.AllowDirectConnections = true;
        });
        Assert.Null(await host.RegisterAsync("noa@example.test"));
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request => request.AcceptCommand.Execute(null);
        await using var viewer = await AppHarness.StartAsync(server, "viewer", settings => settings.AllowDirectConnections = true);
        var window = await ConnectAsync(viewer, host.Shell.NumericId);
        Assert.NotNull(window);
        await UntilAsync(() => !window.IsConnecting, "the first picture");

        await window.DisconnectCommand.ExecuteAsync(null);
        await window.CleanupAsync();
        var history = host.Shell.HistoryPage;
        // The end time is written after the session closes. The history is therefore reloaded up
        // to 50 times, 100 ms apart, which is about five seconds in all.
        for (var tries = 0; history.Rows.FirstOrDefault()?.Record.EndedAt is null && tries < 50; tries++)
        {
            await Task.Delay(100, TestContext.Current.CancellationToken);
            await history.RefreshAsync();
        }
        var row = Assert.Single(history.Rows);
        Assert.True(row.IsDirect);
        Assert.NotNull(row.Record.EndedAt);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task FilesMoveBothWaysWhileUngrantedToolsSayWhyAndTheHostsCardEndsTheSession()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        await host.Shell.ToggleHostingAsync();
        // Files yes; clipboard, power and tunnels no.
        host.Shell.ConsentPromptRequested += request =>
        {
            request.GrantClipboard = false;
            request.AcceptCommand.Execute(null);
        };
        // TrackIncoming is posted to the UI thread because HostSessionStarted may be raised on
        // another thread.
        host.Shell.Agent.HostSessionStarted += session => Avalonia.Threading.Dispatcher.UIThread.Post(() => host.Shell.TrackIncoming(session));
        var switched = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The host receives the viewer's numeric id when the viewer asks to switch sides.
        host.Shell.Agent.SwitchSidesRequested += (numericId, _) => switched.TrySetResult(numericId);
        await using var viewer = await AppHarness.StartAsync(server, "viewer");
        var window = await ConnectAsync(viewer, host.Shell.NumericId);
        Assert.NotNull(window);
        await UntilAsync(() => window.CanTransferFiles, "the file permission");

        // The File transfers page, as MainWindow attaches it to the session.
        var files = viewer.Shell.TransfersPage;
        files.Attach(window.Session, window.Title);
        // Attaching lists the host's home folder first. The test then points both sides at folders
        // of its own.
        await UntilAsync(() => files.RemotePath.Length > 0, "the host's home folder");
        // Each app has its own data folder, so the local and remote folders never coincide, even
        // on one machine.
        var local = Directory.CreateDirectory(Path.Combine(viewer.DataHome, "local")).FullName;
        var remote = Directory.CreateDirectory(Path.Combine(host.DataHome, "remote")).FullName;
        await File.WriteAllTextAsync(Path.Combine(local, "notes.txt"), "from the viewer", TestContext.Current.CancellationToken);
        Directory.CreateDirectory(Path.Combine(local, "folder"));
        files.LocalPath = local;
        await files.RefreshLocalCommand.ExecuteAsync(null);
        files.RemotePath = remote;
        await files.RefreshRemoteCommand.ExecuteAsync(null);

        files.SelectedLocal = files.LocalFiles.Single(f => f.Name == "folder");
        await files.UploadCommand.ExecuteAsync(null);
        // Folders are refused before anything is sent.
        Assert.Equal(Localizer.Get("TransferFoldersUnsupported"), files.Error);
        files.SelectedLocal = files.LocalFiles.Single(f => f.Name == "notes.txt");
        await files.UploadCommand.ExecuteAsync(null);
        await UntilAsync(() => files.Transfers.Any(t => t is { FileName: "notes.txt", IsComplete: true }), "the transfer row");
        // The host renames its partial file once the last chunk is in.
        await UntilAsync(() => File.Exists(Path.Combine(remote, "notes.txt")), "the file on the host");
        Assert.Equal("from the viewer", await File.ReadAllTextAsync(Path.Combine(remote, "notes.txt"), TestContext.Current.CancellationToken));

        // Downloads go to a fresh folder, so the viewer's original notes.txt is not in the way.
        files.LocalPath = Directory.CreateDirectory(Path.Combine(viewer.DataHome, "back")).FullName;
        await files.RefreshLocalCommand.ExecuteAsync(null);
        files.SelectedRemote = files.RemoteFiles.Single(f => f.Name == "notes.txt");
        await files.DownloadCommand.ExecuteAsync(null);
        // A finished download reports itself through Error.
        Assert.Equal(Localizer.Format("TransferReceived", "notes.txt"), files.Error);
        Assert.True(File.Exists(Path.Combine(files.LocalPath, "notes.txt")));

        // A new folder or a delete the host fails keeps its reason after the listing that follows.
        var blocker = Path.Combine(remote, Localizer.Get("NewFolder"));
        // A file with the new folder's name makes the host's create fail.
        await File.WriteAllTextAsync(blocker, "a file in the way", TestContext.Current.CancellationToken);
        await files.NewRemoteFolderCommand.ExecuteAsync(null);
        Assert.Contains(blocker, files.Error);
        // The row is chosen while it is still the file. The file is then swapped for a folder with
        // content in it, so the host's delete fails.
        files.SelectedRemote = files.RemoteFiles.Single(f => f.Name == Localizer.Get("NewFolder"));
        File.Delete(blocker);
        Directory.CreateDirectory(Path.Combine(blocker, "inside"));
        await files.DeleteRemoteCommand.ExecuteAsync(null);
        Assert.Contains(blocker, files.Error);

        await window.PasteClipboardCommand.ExecuteAsync(null);
        // Clipboard was not granted, and pasting says so.
        Assert.Equal(Localizer.Get("ClipboardNotShared"), window.StatusLine);
        window.ToggleTunnelsCommand.Execute(null);
        // Tunnels were not granted, so the panel stays shut and a toast says why.
        Assert.False(window.IsTunnelsOpen);
        Assert.Equal(Localizer.Get("TunnelNotAllowed"), window.Toast);

        await window.SwitchSidesCommand.ExecuteAsync(null);
        Assert.Equal(viewer.Shell.NumericId, await switched.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // The host's Home card names the viewer and ends the session from there.
        await UntilAsync(() => host.Shell.IncomingSessions.Count == 1, "the host's card");
        var card = host.Shell.IncomingSessions[0];
        Assert.Equal("viewer", card.DisplayName);
        // Ending the session from the host's card ends the viewer's window too, with a title
        // saying it ended.
        await card.EndSessionCommand.ExecuteAsync(null);
        await UntilAsync(() => window.IsEnded, "the viewer's end");
        Assert.False(window.IsConnected);
        Assert.False(string.IsNullOrEmpty(window.EndedTitle));
        // The transfers page is detached before the session is cleaned up.
        files.Detach();
        await window.CleanupAsync();
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task TheHostsPasswordIsAskedAgainWhenWrongThenRememberedSealed()
    {
        await using var server = await RunningServer.StartAsync();
        // This host keeps its one-time password, so the viewer is asked for it.
        await using var host = await AppHarness.StartAsync(server, "host");
        await host.Shell.ToggleHostingAsync();
        var password = host.Shell.SessionPassword;
        Assert.False(string.IsNullOrEmpty(password));
        await using var viewer = await AppHarness.StartAsync(server, "viewer");
        // The person at the viewer answers the password prompt: wrong first, then right.
        var asked = new List<bool>();
        // Each password prompt is answered as it appears: a wrong password first, then the right
        // one on the retry.
        viewer.Shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ShellViewModel.Modal) || viewer.Shell.Modal is not RemotePasswordViewModel prompt) return;
            asked.Add(prompt.IsRetry);
            Assert.Equal("host", prompt.MachineName);
            prompt.Password = prompt.IsRetry ? password : "not it";
            prompt.SubmitCommand.Execute(null);
        };

        var window = await ConnectAsync(viewer, host.Shell.NumericId);

        Assert.NotNull(window);
        // The viewer is asked twice: once fresh and once as a retry.
        Assert.Equal([false, true], asked);
        var saved = viewer.Shell.AddressBook.Find(host.Shell.NumericId)!.SavedPassword;
        Assert.False(string.IsNullOrEmpty(saved));
        // The saved form does not contain the password as typed.
        Assert.DoesNotContain(password, saved);
        Assert.True(viewer.Shell.Home.HasSavedPasswordForTarget);
        await window.DisconnectCommand.ExecuteAsync(null);
        await window.CleanupAsync();

        // Next time the saved password is used without asking; then it is forgotten on request.
        window = await ConnectAsync(viewer, host.Shell.NumericId);
        Assert.NotNull(window);
        // There is no new prompt, because the saved password let the viewer in.
        Assert.Equal(2, asked.Count);
        await window.DisconnectCommand.ExecuteAsync(null);
        await window.CleanupAsync();
        viewer.Shell.Home.ForgetSavedPasswordCommand.Execute(null);
        Assert.False(viewer.Shell.Home.HasSavedPasswordForTarget);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task TheHostsAnswersToPowerAndCtrlAltDelShowAndRecordingStartsByItself()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request => request.AcceptCommand.Execute(null);
        // This viewer records every session by itself.
        await using var viewer = await AppHarness.StartAsync(server, "viewer", settings => settings.AutoRecordSessions = true);
        var window = await ConnectAsync(viewer, host.Shell.NumericId);
        Assert.NotNull(window);
        // A single tab is selected, and no tab strip is shown.
        var tabs = new SessionHostViewModel();
        tabs.Add(window);
        Assert.Same(window, tabs.Selected);
        Assert.False(tabs.ShowTabs);
        await UntilAsync(() => window.IsRecording, "automatic recording");

        // Power was not granted: the host says so.
        Assert.False(window.CanPower);
        await window.LockRemoteCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("PowerSending"), window.Toast);
        await UntilAsync(() => window.ElevationMessage.Length > 0, "the host's answer");
        // This is the host's own message, compared exactly as sent, not a localized string.
        Assert.Equal("Power actions are not allowed in this session.", window.ElevationMessage);
        // A host without Windows cannot press Ctrl+Alt+Del.
        await window.SendSecureAttentionCommand.ExecuteAsync(null);
        await UntilAsync(() => window.ElevationMessage.Contains("Ctrl+Alt+Del"), "the host's answer");
        // Privacy: this host cannot blank its screen, and says so.
        window.BlankRemoteScreen = true;
        await UntilAsync(() => window.ElevationMessage.Contains("blank"), "the host's privacy answer");
        // Nor can it restart itself with administrator rights.
        var elevation = new TaskCompletionSource<ElevationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is in place before the request, so a quick answer is not missed.
        window.Session.ElevationAnswered += result => elevation.TrySetResult(result);
        await window.RequestElevationCommand.ExecuteAsync(null);
        // While it waits, the window shows that it is asking.
        Assert.Equal(Localizer.Get("ElevationAsking"), window.ElevationMessage);
        Assert.False((await elevation.Task.WaitAsync(TimeSpan.FromSeconds(10))).Success);

        var emptied = false;
        tabs.Emptied += () => emptied = true;
        await window.DisconnectCommand.ExecuteAsync(null);
        // Disconnecting the only tab empties the tab host.
        Assert.True(emptied);
        Assert.False(window.IsRecording);
        // Disconnect stops the recording, which leaves exactly one file in the recordings folder.
        Assert.Single(Directory.GetFiles(viewer.Shell.RecordingsPage.Directory, "*.sdrec"));
        await window.CleanupAsync();
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ADroppedLinkIsJoinedAgainInTheSameWindow()
    {
        await using var server = await RunningServer.StartAsync();
        // This host keeps its password. The viewer has none and relies on consent.
        await using var host = await AppHarness.StartAsync(server, "host");
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request => request.AcceptCommand.Execute(null);
        await using var viewer = await AppHarness.StartAsync(server, "viewer");
        // The viewer has no password: it dismisses the host's prompt and is let in by consent.
        var asked = 0;
        viewer.Shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ShellViewModel.Modal) || viewer.Shell.Modal is not RemotePasswordViewModel prompt) return;
            asked++;
            prompt.CancelCommand.Execute(null);
        };
        var first = await ConnectAsync(viewer, host.Shell.NumericId);
        Assert.NotNull(first);
        await UntilAsync(() => host.Shell.Agent.ActiveHostSessions.Count == 1, "the host's session");
        // The session window as MainWindow opens it, showing the picture with the host's pointer.
        var tabs = new SessionHostViewModel();
        tabs.Add(first);
        // The window is shown so the screen view lays out and draws the picture that the mouse
        // presses land on.
        var shown = new SessionWindow { DataContext = tabs };
        shown.Show();
        var screen = shown.GetVisualDescendants().OfType<RemoteScreenView>().Single();
        var move = InputEvent.Move(0.5f, 0.5f);
        // The wait below needs the host's pointer image as well as the picture.
        first.Session.SendInput(ref move);
        await UntilAsync(() => !first.IsConnecting && first.Session.Cursor is { Bgra.Length: > 0 }, "the picture and pointer");
        // A press on the picture let go off the view is let go on the host too.
        await UntilAsync(() => screen.GetVisualDescendants().OfType<Image>().First().Source is not null, "the picture");
        // The press is made at the centre of the view, converted to window coordinates.
        shown.MouseDown(screen.TranslatePoint(new Point(screen.Bounds.Width / 2, screen.Bounds.Height / 2), shown)!.Value, Avalonia.Input.MouseButton.Left);
        // The wait reads the pointer state on the host's display, not the viewer's.
        await UntilAsync(() => (display.X.QueryPointer().Buttons & 0x100) != 0, "the host's button down");
        // The release is made outside the view, and the host must still see it.
        shown.MouseUp(new Point(-10, -10), Avalonia.Input.MouseButton.Left);
        await UntilAsync(() => (display.X.QueryPointer().Buttons & 0x100) == 0, "the host's button up");
        // As MainWindow does: a lost link is joined again from Home.
        string? rejoin = null;
        first.DropReconnectRequested += target => rejoin = target;

        // The link goes away without a word on either side, as when its sockets are killed.
        var relay = server.Store.Sessions.Values.Single();
        (await relay.RelayHost.Task).Socket.Abort();
        (await relay.RelayViewer.Task).Socket.Abort();

        // The drop counts as a lost connection, not an end, and it asks to reconnect to the same
        // host.
        await UntilAsync(() => first.IsEnded, "the drop");
        Assert.Equal(SessionEndKind.ConnectionLost, first.Session.EndKind);
        Assert.Equal(host.Shell.NumericId, rejoin);
        // The ended text shows the first reconnect attempt.
        Assert.Equal(Localizer.Format("ReconnectingAttempt", "1"), first.EndedReason);
        // The view lets go of the dead session before the new one is added.
        await UntilAsync(() => screen.Session is null, "the view letting go");
        // A tab of its own in the same window, which lays out again with the tab strip.
        var second = await ConnectAsync(viewer, rejoin!, tabs);
        Assert.NotNull(second);
        // The host's grant for the returning viewer lets it in without asking for a password.
        Assert.Equal(1, asked);
        // Layout runs now so the view takes up the new tab's session before the check.
        shown.UpdateLayout();
        Assert.Same(second.Session, screen.Session);
        await UntilAsync(() => screen.GetVisualDescendants().OfType<Image>().First().Source is not null, "the picture again");
        // The dropped session only needs cleaning up, because there is nothing left to disconnect.
        await first.CleanupAsync();
        await second.DisconnectCommand.ExecuteAsync(null);
        await second.CleanupAsync();
        shown.Close();
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ASessionThatLandsAsATabIsWiredAsTheWindowsFirstIs()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request => request.AcceptCommand.Execute(null);
        await using var viewer = await AppHarness.StartAsync(server, "viewer");
        // Building MainWindow on the viewer's shell wires Home's sessions into its session window.
        // The main window itself is never shown.
        var main = new MainWindow { DataContext = viewer.Shell };
        async Task<SessionWindowViewModel> ConnectFromHomeAsync()
        {
            viewer.Shell.Home.TargetId = host.Shell.NumericId;
            await viewer.Shell.Home.ConnectToTypedCommand.ExecuteAsync(null);
            // The newest outgoing session is the one this connect opened.
            return viewer.Shell.OutgoingSessions[^1].Session;
        }

        // The first connection opens the session window; the second lands as its tab.
        var first = await ConnectFromHomeAsync();
        var tab = await ConnectFromHomeAsync();
        Assert.Equal(2, viewer.Shell.OutgoingSessions.Count);
        // The transfers page follows the newest tab.
        Assert.Same(tab.Session, viewer.Shell.TransfersPage.Session);
        await UntilAsync(() => host.Shell.Agent.ActiveHostSessions.Count == 2, "both host sessions");

        // The host ends the tab's session; "Try again" on that tab opens a new one.
        await host.Shell.Agent.ActiveHostSessions.Single(s => s.SessionId == tab.Session.Ready!.SessionId).EndAsync("Ended at the host.");
        // An ended tab leaves the outgoing list, while the first session stays.
        await UntilAsync(() => tab.IsEnded && viewer.Shell.OutgoingSessions.Count == 1, "the tab's end");
        Assert.Same(first, viewer.Shell.OutgoingSessions[0].Session);
        tab.RetryCommand.Execute(null);
        await UntilAsync(() => viewer.Shell.OutgoingSessions.Count == 2, "the new session");
        var again = viewer.Shell.OutgoingSessions[^1].Session;
        await UntilAsync(() => again.IsConnected, "the new session to connect");
        foreach (var session in new[] { first, again })
        {
            await session.DisconnectCommand.ExecuteAsync(null);
            await session.CleanupAsync();
        }
        main.AllowClose();
        main.Close();
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ClosingASessionTabEndsTheSessionOnTheHost()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request => request.AcceptCommand.Execute(null);
        var ended = new TaskCompletionSource<SessionEndKind>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Shell.Agent.HostSessionEnded += (session, _) => ended.TrySetResult(session.EndKind);
        await using var viewer = await AppHarness.StartAsync(server, "viewer");
        var window = await ConnectAsync(viewer, host.Shell.NumericId);
        Assert.NotNull(window);
        await UntilAsync(() => host.Shell.Agent.ActiveHostSessions.Count == 1, "the host's session");

        // The tab's × in the session window: the host hears an end, not a lost link.
        var tabs = new SessionHostViewModel();
        // This window is built only for what it wires onto the tab host. It is never shown.
        _ = new EvnoNo.App.Views.SessionWindow { DataContext = tabs };
        tabs.Add(window);
        tabs.CloseCommand.Execute(window);
        // Closing a tab hangs up, which the host records as PeerHungUp, not as a lost link.
        Assert.Equal(SessionEndKind.PeerHungUp, await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ATunnelCarriesAServiceAndAPortInUseIsRefused()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request =>
        {
            request.GrantTunnel = true;
            request.AcceptCommand.Execute(null);
        };
        await using var viewer = await AppHarness.StartAsync(server, "viewer");
        var window = await ConnectAsync(viewer, host.Shell.NumericId);
        Assert.NotNull(window);
        await UntilAsync(() => window.CanTunnel, "the tunnel permission");

        // Port 0 lets the system pick a port. The listener keeps that port taken, so the tunnel's
        // own listen fails.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        window.ToggleTunnelsCommand.Execute(null);
        Assert.True(window.IsTunnelsOpen);
        window.TunnelLocalPort = ((IPEndPoint)taken.LocalEndpoint).Port.ToString();
        window.TunnelRemotePort = "22";
        window.AddTunnelCommand.Execute(null);
        Assert.NotNull(window.TunnelError);
        // A refused tunnel is reported and is not listed.
        Assert.Empty(window.Tunnels);

        // A free port reaches a service on the host's side through the session.
        using var service = new TcpListener(IPAddress.Loopback, 0);
        service.Start();
        // This listener is bound only to learn a port number that is free right now, then released
        // for the tunnel to take.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        window.TunnelLocalPort = free.ToString();
        // The service listens on loopback on the same machine and is reached from the host's side
        // of the session.
        window.TunnelRemoteHost = "127.0.0.1";
        window.TunnelRemotePort = ((IPEndPoint)service.LocalEndpoint).Port.ToString();
        window.AddTunnelCommand.Execute(null);
        Assert.Null(window.TunnelError);
        Assert.Equal(free, Assert.Single(window.Tunnels).LocalPort);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, free, TestContext.Current.CancellationToken);
        using var served = await service.AcceptTcpClientAsync(TestContext.Current.CancellationToken);
        // Bytes written to the tunnel's local port must reach the service unchanged.
        await client.GetStream().WriteAsync("ping"u8.ToArray(), TestContext.Current.CancellationToken);
        var buffer = new byte[4];
        await served.GetStream().ReadExactlyAsync(buffer, TestContext.Current.CancellationToken);
        Assert.Equal("ping"u8.ToArray(), buffer);
        // Closing a tunnel removes it from the list.
        window.CloseTunnelCommand.Execute(window.Tunnels[0]);
        Assert.Empty(window.Tunnels);

        await window.DisconnectCommand.ExecuteAsync(null);
        await window.CleanupAsync();
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ARefusedConsentOrAnOfflineTargetOpensNoWindow()
    {
        await using var server = await RunningServer.StartAsync();
        await using var host = await AppHarness.StartAsync(server, "host", AskTheHost);
        await host.Shell.ToggleHostingAsync();
        host.Shell.ConsentPromptRequested += request => request.DeclineCommand.Execute(null);
        await using var viewer = await AppHarness.StartAsync(server, "viewer");

        Assert.Null(await ConnectAsync(viewer, host.Shell.NumericId));
        // No window opens, and Home says why.
        Assert.False(string.IsNullOrEmpty(viewer.Shell.Home.Error));

        // A machine that was registered and has gone away.
        string offline;
        // The machine registers, then its app is disposed at the end of this block, so its id is
        // known but offline.
        await using (var gone = await AppHarness.StartAsync(server, "gone"))
        {
            offline = gone.Shell.NumericId;
        }
        // Error is cleared so the check below reads the second connect's error.
        viewer.Shell.Home.Error = null;
        Assert.Null(await ConnectAsync(viewer, offline));
        Assert.False(string.IsNullOrEmpty(viewer.Shell.Home.Error));
    }
}
