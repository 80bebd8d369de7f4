using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;
using EvnoNo.Tests.Server;
using Xunit;

namespace EvnoNo.Tests.App;

/// <summary>Sign-in, profile, workspaces and invitations, through the app's view models, against the stand-in server.</summary>
[Collection(nameof(AppCollection))]
public sealed class AccountPagesTests
{
    private const string TwoFactorSecret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"; // "12345678901234567890"

    [AvaloniaFact(Timeout = 60_000)]
    public async Task RegisteringSignsInAndRefusesShortPasswordsAndTakenAddresses()
    {
        await using var server = await RunningServer.StartAsync();
        await using var app = await AppHarness.StartAsync(server);
        Assert.True(app.Shell.IsAnonymous);

        // "short" is refused as too short, and nothing is signed in.
        Assert.Equal(Localizer.Get("PasswordMinLength"), await app.RegisterAsync("ada@example.test", "short"));
        Assert.False(app.Shell.IsSignedIn);

        Assert.Null(await app.RegisterAsync("ada@example.test"));
        Assert.True(app.Shell.IsSignedIn);
        Assert.Equal("ada@example.test", app.Shell.AccountEmail);

        await app.Shell.SignOutAsync();
        Assert.True(app.Shell.IsAnonymous);
        Assert.False(app.Shell.IsSignedIn);
        // The address registered above is still taken after signing out.
        Assert.Contains("already exists", await app.RegisterAsync("ada@example.test"));
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task SignInAsksForTheSecondFactorAndRefusesAWrongPassword()
    {
        // Seeds an account that has a second factor, so sign-in takes two steps.
        await using var server = await RunningServer.StartAsync(
            "--Accounts:0:Email=bob@example.test", "--Accounts:0:Password=correct-horse-1",
            $"--Accounts:0:TwoFactorSecret={TwoFactorSecret}");
        await using var app = await AppHarness.StartAsync(server);
        var signIn = app.Shell.SignIn;
        signIn.Email = "bob@example.test";

        // A wrong password fails before the second-factor step is reached.
        signIn.Password = "wrong-password-1";
        await signIn.SubmitCommand.ExecuteAsync(null);
        Assert.NotNull(signIn.Error);
        Assert.False(signIn.TwoFactorRequired);

        signIn.Password = "correct-horse-1";
        await signIn.SubmitCommand.ExecuteAsync(null);
        Assert.True(signIn.TwoFactorRequired);
        Assert.False(app.Shell.IsSignedIn);

        // The code is computed at submission time from the same secret the server was given.
        signIn.TwoFactorCode = CurrentCode();
        await signIn.SubmitCommand.ExecuteAsync(null);
        Assert.Null(signIn.Error);
        Assert.True(app.Shell.IsSignedIn);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ForgotPasswordConfirmsTheMailWasSent()
    {
        await using var server = await RunningServer.StartAsync();
        await using var app = await AppHarness.StartAsync(server);
        var signIn = app.Shell.SignIn;
        signIn.ShowRecoveryCommand.Execute(null);
        signIn.Email = "nobody@example.test";
        await signIn.SendRecoveryCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("RecoverySent"), signIn.Notice);
        Assert.False(signIn.IsRecovering);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task ProfileRenamesChecksNewPasswordsAndChangesThePhoto()
    {
        await using var server = await RunningServer.StartAsync();
        await using var app = await AppHarness.StartAsync(server);
        Assert.Null(await app.RegisterAsync("cem@example.test"));
        app.Shell.ShowProfileCommand.Execute(null);
        var profile = Assert.IsType<ProfileViewModel>(app.Shell.Modal);

        // A non-ASCII name checks that the name is stored and returned unchanged.
        profile.DisplayName = "Cem Yılmaz";
        await profile.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("ProfileSaved"), profile.Status);
        Assert.Equal("Cem Yılmaz", app.Shell.AccountName);

        // RegisterAsync's default password, so only the new-password checks can fail.
        profile.CurrentPassword = "long-enough-1";
        profile.NewPassword = "short";
        profile.NewPasswordAgain = "short";
        await profile.ChangePasswordCommand.ExecuteAsync(null);
        // Checked in order: too short first, then mismatch, then success.
        Assert.Equal(Localizer.Get("ProfilePasswordTooShort"), profile.Error);
        profile.NewPassword = "a-new-password-2";
        profile.NewPasswordAgain = "a-new-password-3";
        await profile.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("ProfilePasswordMismatch"), profile.Error);
        profile.NewPasswordAgain = "a-new-password-2";
        await profile.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Get("ProfilePasswordChanged"), profile.Status);

        var picture = Path.Combine(app.DataHome, "me.png");
        await File.WriteAllBytesAsync(picture, OnePixelPng);
        // ImagePicker is static, so it is reset at the end for later tests.
        ProfileViewModel.ImagePicker = () => Task.FromResult<string?>(picture);
        await profile.ChangeAvatarCommand.ExecuteAsync(null);
        Assert.True(profile.HasAvatar);
        Assert.True(app.Shell.HasAccountAvatar);
        await profile.RemoveAvatarCommand.ExecuteAsync(null);
        Assert.False(app.Shell.HasAccountAvatar);
        ProfileViewModel.ImagePicker = null;
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task WorkspacesAreCreatedAndSwitched()
    {
        await using var server = await RunningServer.StartAsync();
        await using var app = await AppHarness.StartAsync(server);
        Assert.Null(await app.RegisterAsync("dua@example.test"));
        app.Shell.ShowWorkspacesCommand.Execute(null);
        var workspaces = Assert.IsType<WorkspacesViewModel>(app.Shell.Modal);
        await workspaces.RefreshCommand.ExecuteAsync(null);
        var first = Assert.Single(workspaces.Workspaces);

        workspaces.NewName = "Support desk";
        await workspaces.CreateCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Format("WorkspaceCreated", "Support desk"), workspaces.Status);
        // The new workspace becomes the current one.
        Assert.True(workspaces.Workspaces.Single(w => w.Name == "Support desk").IsCurrent);
        // The agent came back online with the new workspace's tokens.
        Assert.True(app.Shell.IsSignedIn);
        Assert.True(app.Shell.Agent.IsOnline);

        await workspaces.SwitchCommand.ExecuteAsync(workspaces.Workspaces.Single(w => w.Id == first.Id));
        Assert.Null(workspaces.Error);
        Assert.True(workspaces.Workspaces.Single(w => w.Id == first.Id).IsCurrent);
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task InvitationsAreCreatedCopiedRevokedAndARevokedCodeCannotRegister()
    {
        await using var server = await RunningServer.StartAsync();
        await using var app = await AppHarness.StartAsync(server);
        Assert.Null(await app.RegisterAsync("eda@example.test"));
        // Home's "Invite to account" leads here.
        app.Shell.Home.InviteToAccountCommand.Execute(null);
        Assert.Same(app.Shell.InvitationsPage, app.Shell.CurrentPageModel);
        var page = app.Shell.InvitationsPage;
        string? copied = null;
        page.CopyRequested += text => copied = text;

        page.InviteEmail = "fay@example.test";
        // Index 1 is the operator role, as the label check below shows.
        page.SelectedRoleIndex = 1;
        await page.SendInviteCommand.ExecuteAsync(null);
        var created = Assert.IsType<InvitationRowViewModel>(page.LastCreated);
        var row = Assert.Single(page.Invitations);
        Assert.True(row.IsPending);
        Assert.Equal(Localizer.Get("RoleOperator"), row.RoleLabel);
        // A new invitation shows 7 days left.
        Assert.Equal(string.Format(Localizer.Get("LeftDays"), 7),
            EvnoNo.App.Converters.AppConverters.Remaining.Convert(row.ExpiresAt, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture));
        page.CopyCommand.Execute(created.Code);
        Assert.Equal(created.Code, copied);
        await page.ResendCommand.ExecuteAsync(row);
        Assert.Equal(Localizer.Get("InviteShareCode"), page.StatusMessage);

        // Revoking clears LastCreated but keeps the row, marked revoked.
        await page.RevokeCommand.ExecuteAsync(row);
        Assert.Null(page.LastCreated);
        var revoked = Assert.Single(page.Invitations);
        Assert.Equal(Localizer.Get("InviteRevoked"), revoked.StatusLabel);
        Assert.False(revoked.CanResend);

        await app.Shell.SignOutAsync();
        // The revoked code no longer registers.
        Assert.Contains("not valid", await app.RegisterAsync("fay@example.test", inviteCode: created.Code));
    }

    [AvaloniaFact(Timeout = 60_000)]
    public async Task AnInvitationCodeJoinsItsWorkspace()
    {
        await using var server = await RunningServer.StartAsync();
        await using var app = await AppHarness.StartAsync(server);
        Assert.Null(await app.RegisterAsync("gil@example.test"));
        var page = app.Shell.InvitationsPage;
        // No email is set, so the invitation has only a code.
        await page.SendInviteCommand.ExecuteAsync(null); // a link-only invitation
        var code = page.LastCreated!.Code;
        var workspace = app.Shell.Agent.Profile!.OrganizationName;

        // The invited person registers on a machine of their own.
        await using var other = await AppHarness.StartAsync(server, "hal-pc");
        Assert.Null(await other.RegisterAsync("hal@example.test", inviteCode: code));
        Assert.Equal(workspace, other.Shell.Agent.Profile!.OrganizationName);
    }

    /// <summary>The RFC 6238 code an authenticator app shows now for <see cref="TwoFactorSecret"/>.</summary>
    private static string CurrentCode()
    {
        // The time step is 30 s: Unix second 90 gives counter 3.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // The 8-byte counter is hashed most significant byte first.
        Array.Reverse(counter);
        var mac = HMACSHA1.HashData("12345678901234567890"u8, counter);
        // The offset is the low 4 bits of the last byte, 0..15, so offset+3 stays within the
        // 20-byte SHA-1 MAC.
        var offset = mac[^1] & 0x0F;
        // Masking 0x7F clears the sign bit. Modulo 1 000 000 keeps six digits.
        var value = ((mac[offset] & 0x7F) << 24 | mac[offset + 1] << 16 | mac[offset + 2] << 8 | mac[offset + 3]) % 1_000_000;
        // D6 keeps leading zeros: 42 becomes "000042".
        return value.ToString("D6");
    }

    private static readonly byte[] OnePixelPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
}
