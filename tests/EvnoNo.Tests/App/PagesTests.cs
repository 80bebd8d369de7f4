using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using EvnoNo.Agent.Session;
using EvnoNo.App.Controls;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Messages;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>Devices, notifications, announcements, the update dialog and the consent prompt, through the app's view models.</summary>
[Collection(nameof(AppCollection))]
public sealed class PagesTests
{
    /// <summary>
    /// Polls every 20 ms and throws once the delays add up to more than 10 000 ms, which is after
    /// 501 delays. The condition's own running time is not counted.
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
    public async Task MyDevicesListsTheAccountsMachinesAndKeepsFavouritesAndRemovals()
    {
        // There is one configured account. Both apps sign in to it, so its device list holds the
        // two machines.
        await using var server = await RunningServer.StartAsync(
            "--Accounts:0:Email=ida@example.test", "--Accounts:0:Password=correct-horse-1");
        await using var other = await AppHarness.StartAsync(server, "laptop");
        other.Shell.SignIn.Email = "ida@example.test";
        other.Shell.SignIn.Password = "correct-horse-1";
        await other.Shell.SignIn.SubmitCommand.ExecuteAsync(null);
        await using var app = await AppHarness.StartAsync(server, "desk");
        app.Shell.SignIn.Email = "ida@example.test";
        app.Shell.SignIn.Password = "correct-horse-1";
        await app.Shell.SignIn.SubmitCommand.ExecuteAsync(null);

        var page = app.Shell.DevicesPage;
        app.Shell.NavigateCommand.Execute(ShellPage.Devices);
        await UntilAsync(() => page.Devices.Count == 2, "both machines");
        Assert.Equal("desk", Assert.Single(page.Devices, d => d.IsSelf).DisplayName);
        var laptop = Assert.Single(page.Devices, d => !d.IsSelf);
        Assert.Equal(other.Shell.NumericId, laptop.NumericId);

        page.Search = "lap";
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(laptop.NumericId, Assert.Single(page.Devices).NumericId);
        // The commands below act on the row as it is listed after the filtered refresh.
        laptop = page.Devices[0];

        page.ToggleFavouriteCommand.Execute(laptop);
        Assert.True(laptop.IsFavourite);
        Assert.True(app.Shell.AddressBook.Find(laptop.NumericId)!.IsFavourite);

        await page.RemoveCommand.ExecuteAsync(laptop);
        Assert.Null(page.Error);
        Assert.DoesNotContain(laptop, page.Devices);
        page.Search = string.Empty;
        // A refresh without the filter reloads from the server, so the single row shows the
        // removal held there, not only in the list.
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Single(page.Devices);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ADeviceRenamedOnMyDevicesIsListedUnderItsNewName()
    {
        await using var server = await RunningServer.StartAsync();
        await using var app = await AppHarness.StartAsync(server, "desk");
        Assert.Null(await app.RegisterAsync("lea@example.test"));
        var page = app.Shell.DevicesPage;
        app.Shell.NavigateCommand.Execute(ShellPage.Devices);
        await UntilAsync(() => page.Devices.Count == 1, "this machine");

        // The rename takes the row and the new name as one tuple. The refresh that follows shows
        // the name the server kept.
        await page.RenameCommand.ExecuteAsync((page.Devices[0], "office"));
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Null(page.Error);
        Assert.Equal("office", Assert.Single(page.Devices).DisplayName);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task AnnouncementsShowDismissForGoodAndCountAsNotifications()
    {
        var folder = Directory.CreateTempSubdirectory("evnono-announcement-").FullName;
        var file = Path.Combine(folder, "announcement.json");
        // IncludeUnregistered lets the app see this announcement before any account signs in.
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new Announcement
        {
            Id = "maintenance", Title = "Maintenance tonight", Body = "We restart at **22:00**.", IncludeUnregistered = true,
        }, EvnoNoJson.Options));
        await using var server = await RunningServer.StartAsync($"--Announcement={file}");
        await using var app = await AppHarness.StartAsync(server);

        await UntilAsync(() => app.Shell.Announcement is not null, "the announcement");
        Assert.Equal("Maintenance tonight", app.Shell.Announcement!.Title);
        app.Shell.Announcement.DismissCommand.Execute(null);
        Assert.Null(app.Shell.Announcement);
        // Dismissal is remembered by Id, so a fresh check does not bring the same announcement
        // back.
        Assert.Equal("maintenance", app.Shell.Settings.LastSeenAnnouncementId);
        await app.Shell.CheckServerMessagesAsync();
        Assert.Null(app.Shell.Announcement);

        // A signed-in account gets the next one pushed over the hub, and counted as unread.
        Assert.Null(await app.RegisterAsync("jon@example.test"));
        // Rewriting the file the server reads changes what it serves. Dismissible false shows up
        // as CanDismiss false.
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new Announcement
        {
            Id = "new-release", Title = "A new release", Body = "See what changed.", Dismissible = false,
        }, EvnoNoJson.Options));
        await UntilAsync(() => app.Shell.Announcement?.Title == "A new release", "the pushed announcement");
        Assert.False(app.Shell.Announcement!.CanDismiss);

        await app.Shell.RefreshNotificationsAsync();
        Assert.Equal(1, app.Shell.UnreadNotifications);
        // Showing the notifications opens Sessions and marks them read. The refresh after it shows
        // that the read state held.
        await app.Shell.ShowNotificationsCommand.ExecuteAsync(null);
        Assert.Equal(ShellPage.Sessions, app.Shell.CurrentPage);
        Assert.Equal(0, app.Shell.UnreadNotifications);
        await app.Shell.RefreshNotificationsAsync();
        Assert.Equal(0, app.Shell.UnreadNotifications);
        // The folder is removed only when every assertion above has passed.
        Directory.Delete(folder, recursive: true);
    }

    [AvaloniaFact]
    public void AnAnnouncementsTextOpensTheLinkClickedAndWrapsItsLongBullets()
    {
        var opened = new List<string>();
        var body = new RichTextBlock
        {
            Markup = "See [one](https://one.example) or [two](https://two.example) today.\n- " + string.Join(' ', Enumerable.Repeat("word", 40)),
            LinkHandler = opened.Add,
        };
        // A window 300 wide is much narrower than the forty-word bullet, so the bullet has to
        // wrap.
        var window = new Window { Width = 300, Height = 400, Content = body };
        window.Show();
        var blocks = body.GetVisualDescendants().OfType<TextBlock>().ToList();
        var links = blocks[0];
        // The headless renderer draws no glyphs to hit, so a background takes the press as the text would.
        links.Background = Brushes.Transparent;

        // "See one or two today.": a press on "two", then one on "See".
        foreach (var index in new[] { 12, 1 })
        {
            // The hit-test rectangle is in the text block's own coordinates, while the press is
            // made in the window's.
            var at = links.TranslatePoint(links.TextLayout.HitTestTextPosition(index).Center, window)!.Value;
            window.MouseDown(at, Avalonia.Input.MouseButton.Left);
            window.MouseUp(at, Avalonia.Input.MouseButton.Left);
        }
        // Only the press on the link opens anything. The press on plain text adds nothing.
        Assert.Equal(["https://two.example"], opened);
        // The bullet's text breaks into lines within the window.
        Assert.True(blocks[^1].TextLayout.TextLines.Count > 1);
        Assert.True(blocks[^1].Bounds.Right <= body.Bounds.Width);
        window.Close();
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task CheckingForUpdatesOffersTheNewerRelease()
    {
        var folder = Directory.CreateTempSubdirectory("evnono-release-").FullName;
        var installer = Path.Combine(folder, "EvnoNo-99.0.0.zip");
        // The release file's bytes are zeros. Only the offer is checked here, not the download.
        await File.WriteAllBytesAsync(installer, new byte[2048]);
        await using var server = await RunningServer.StartAsync(
            $"--Release={installer}", "--ReleaseVersion=99.0.0", "--ReleaseNotes=Faster connections.");
        await using var app = await AppHarness.StartAsync(server);

        // The dialog becomes the modal as soon as the command runs. Its check finishes later.
        app.Shell.CheckForUpdatesNowCommand.Execute(null);
        var update = Assert.IsType<UpdateViewModel>(app.Shell.Modal);
        await UntilAsync(() => !update.IsChecking, "the check");
        Assert.True(update.IsOffer);
        Assert.Equal(Localizer.Get("UpdateAvailable"), update.Title);
        Assert.Equal("99.0.0", update.Version);
        Assert.Equal("Faster connections.", update.Notes);
        Assert.True(update.IsVerifiable);
        Assert.Same(update, app.Shell.Update);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void TheConsentPromptsProfilesSetWhatIsGrantedAndClosingRefuses()
    {
        var asked = new SessionPermissions { ControlInput = true, TransferFiles = true, ShareClipboard = true, AllowTcpTunnels = true };
        var prompt = new ConsentPromptViewModel(new IncomingConnection("Kim Lee", "AB-CD", "kim@example.test", null, asked), "desk");
        Assert.Equal(("K", "Kim Lee"), (prompt.Initial, prompt.Name));
        Assert.True(prompt.GrantTunnel);

        prompt.SelectedProfile = prompt.Profiles[2]; // view only
        Assert.False(prompt.GrantKeyboard || prompt.GrantFiles || prompt.GrantClipboard || prompt.GrantTunnel);
        // A grant can be turned on after a profile is chosen, and accepting keeps it.
        prompt.GrantClipboard = true;
        prompt.AcceptCommand.Execute(null);
        // Accept has already completed Answer, so reading Result does not block.
        var granted = prompt.Answer.Result!;
        Assert.True(granted.ViewScreen && granted.ShareClipboard);
        Assert.False(granted.ControlInput || granted.TransferFiles || granted.AllowTcpTunnels);
        Assert.True(prompt.IsClosed);

        var closed = new ConsentPromptViewModel(new IncomingConnection("Kim Lee", "AB-CD", null, null, asked), "desk");
        // Closing the prompt without a choice answers null, which counts as a refusal.
        closed.Dismiss();
        Assert.Null(closed.Answer.Result);
    }
}
