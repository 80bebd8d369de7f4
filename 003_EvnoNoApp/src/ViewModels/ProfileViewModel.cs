/*
 * Lets the signed-in user edit their display name, email, password and profile photo by calling
 * the agent's API through the shell. Each command follows the same pattern: it does nothing while
 * IsBusy is set, then clears Error and Status, awaits the API, and resets IsBusy in finally, so
 * only one request runs at a time. Successful results are written back into the shell's shared
 * account state so other views pick them up. Only the listed network, session and cancellation
 * exceptions become Error text; any other exception propagates.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>Account-side self-service: display name, email and password. Backed by the agent's API; the session bearer is never shown here.</summary>
public sealed partial class ProfileViewModel : ModalViewModel
{
    private readonly ShellViewModel _shell;

    public ProfileViewModel(ShellViewModel shell)
    {
        _shell = shell;
        // A null profile leaves every text field empty and TwoFactorEnabled false rather than
        // failing.
        AccountProfile? profile = shell.Agent.Profile;
        DisplayName = profile?.DisplayName ?? string.Empty;
        Email = profile?.Email ?? string.Empty;
        // Captured once at construction, so EmailChanged keeps comparing against the value the
        // dialog opened with, even after a successful save.
        OriginalEmail = Email;
        Role = profile?.Role ?? string.Empty;
        Workspace = profile?.OrganizationName ?? string.Empty;
        TwoFactorEnabled = profile?.TwoFactorEnabled ?? false;
    }

    /// <summary>The shell owns the decoded picture (it is shared with the sidebar avatar); the dialog only displays it.</summary>
    public Bitmap? Avatar => _shell.AccountAvatar;

    public bool HasAvatar => _shell.HasAccountAvatar;

    /// <summary>Picks and uploads a profile photo, then refreshes the shared avatar.</summary>
    [RelayCommand]
    private async Task ChangeAvatarAsync()
    {
        if (IsBusy || ImagePicker is null)
        {
            return;
        }

        // A cancelled pick that yields null or an empty path ends the command before IsBusy, Error
        // or Status are touched.
        string? path = await ImagePicker().ConfigureAwait(true);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        IsBusy = true;
        Error = null;
        Status = null;
        try
        {
            await _shell.Agent.Api.UploadAvatarAsync(path).ConfigureAwait(true);
            await _shell.RefreshAccountAvatarAsync().ConfigureAwait(true);
            // Avatar and HasAvatar only forward to the shell, so after the refresh they must be
            // raised by hand or the dialog keeps showing the old picture.
            OnPropertyChanged(nameof(Avatar));
            OnPropertyChanged(nameof(HasAvatar));
            Status = Localization.Localizer.Get("ProfilePhotoUpdated");
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveAvatarAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        Error = null;
        Status = null;
        try
        {
            // Same refresh-and-notify sequence as the upload, but this path does not list
            // IOException or UnauthorizedAccessException among the caught types.
            await _shell.Agent.Api.RemoveAvatarAsync().ConfigureAwait(true);
            await _shell.RefreshAccountAvatarAsync().ConfigureAwait(true);
            OnPropertyChanged(nameof(Avatar));
            OnPropertyChanged(nameof(HasAvatar));
            Status = Localization.Localizer.Get("ProfilePhotoRemoved");
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public string Initials
    {
        get
        {
            // Falls back to the email while the display name is blank or whitespace. Splitting on
            // spaces, dots and at signs, "mary ann" gives "MA", a single word "admin" gives "A",
            // and a source with no segments gives "?".
            string source = string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName;
            string[] parts = source.Split(new[] { ' ', '.', '@' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[1][..1]).ToUpperInvariant(),
            };
        }
    }

    /// <summary>
    /// Trimmed and case-insensitive, so re-entering the same address in another case or with
    /// surrounding spaces does not count as a change.
    /// </summary>
    public bool EmailChanged => !string.Equals(Email.Trim(), OriginalEmail, StringComparison.OrdinalIgnoreCase);

    public string OriginalEmail { get; }

    public string Role { get; }

    public string Workspace { get; }

    public bool TwoFactorEnabled { get; }

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _currentPassword = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _newPasswordAgain = string.Empty;

    /// <summary>Supplies the photo to upload (the host wires this to its native picker). Kept optional so logic-only consumers and tests don't pull in a windowing dependency.</summary>
    public static System.Func<Task<string?>>? ImagePicker { get; set; }

    /// <summary>
    /// Initials is computed rather than stored, so it must be raised whenever one of its inputs
    /// changes.
    /// </summary>
    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(nameof(Initials));

    partial void OnEmailChanged(string value)
    {
        OnPropertyChanged(nameof(EmailChanged));
        // Initials come from the email while the display name is blank.
        OnPropertyChanged(nameof(Initials));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        Error = null;
        Status = null;
        try
        {
            // Display name and email are trimmed before sending, and an empty CurrentPassword is
            // sent as null rather than as an empty string.
            AccountProfile? updated = await _shell.Agent.Api.UpdateProfileAsync(new UpdateProfileRequest
            {
                DisplayName = DisplayName.Trim(),
                Email = Email.Trim(),
                CurrentPassword = string.IsNullOrEmpty(CurrentPassword) ? null : CurrentPassword,
            }).ConfigureAwait(true);
            // A null response ends the command silently: no status, no shell update, and the typed
            // password stays in place, while finally still clears IsBusy.
            if (updated is null)
            {
                return;
            }

            // Update the shell's shared identity so the sidebar doesn't lag behind a rename.
            _shell.AccountName = updated.DisplayName;
            _shell.AccountEmail = updated.Email;
            Status = Localization.Localizer.Get("ProfileSaved");
            // Cleared only after success, so a failed save keeps the typed password for a retry.
            CurrentPassword = string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Checked before IsBusy is set, so these validation failures send no request and leave
        // Status unchanged. Length counts UTF-16 code units, so nine characters are rejected and
        // ten accepted.
        if (NewPassword.Length < 10)
        {
            Error = Localization.Localizer.Get("ProfilePasswordTooShort");
            return;
        }

        // An ordinal, case-sensitive comparison of the two entries.
        if (NewPassword != NewPasswordAgain)
        {
            Error = Localization.Localizer.Get("ProfilePasswordMismatch");
            return;
        }

        IsBusy = true;
        Error = null;
        Status = null;
        try
        {
            await _shell.Agent.Api.ChangePasswordAsync(CurrentPassword, NewPassword).ConfigureAwait(true);
            Status = Localization.Localizer.Get("ProfilePasswordChanged");
            // All three password fields are cleared only once the server has accepted the change;
            // on failure they stay filled.
            CurrentPassword = NewPassword = NewPasswordAgain = string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
