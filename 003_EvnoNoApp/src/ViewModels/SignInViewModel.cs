/*
 * Drives the sign-in form through three modes: signing in, registering with an optional invite
 * code, and asking for a password-reset mail. The Show commands and Reset switch the mode flags,
 * and SubmitAsync picks registration or the shell agent's sign-in from IsRegistering. Failures
 * come back as strings and land in Error, except the "two-factor-required" reply, which reveals
 * the code field for another attempt. On success the secrets are cleared, the shell is notified
 * first and SignedIn fires after.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;
using EvnoNo.App.Localization;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>Přihlašovací formulář.</summary>
public sealed partial class SignInViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the server URL, the settings that store the refresh token, and the agent used to
    /// sign in.
    /// </summary>
    private readonly ShellViewModel _shell;

    public SignInViewModel(ShellViewModel shell)
    {
        _shell = shell;
        _email = string.Empty;
        _password = string.Empty;
        _twoFactorCode = string.Empty;
        _displayName = string.Empty;
        _inviteCode = string.Empty;
    }

    public string ServerUrl => _shell.Settings.ServerUrl;

    public event Action? SignedIn;

    /// <summary>
    /// Clears the secrets, messages and mode flags but keeps Email, DisplayName and InviteCode, so
    /// a return to the form keeps them filled.
    /// </summary>
    public void Reset()
    {
        Password = string.Empty;
        TwoFactorCode = string.Empty;
        TwoFactorRequired = false;
        IsRegistering = false;
        IsRecovering = false;
        Notice = null;
        Error = null;
    }

    [ObservableProperty]
    private string _email;

    [ObservableProperty]
    private string _password;

    [ObservableProperty]
    private string _twoFactorCode;

    [ObservableProperty]
    private bool _twoFactorRequired;

    [ObservableProperty]
    private string _displayName;

    [ObservableProperty]
    private string _inviteCode;

    [ObservableProperty]
    private bool _isRegistering;

    [ObservableProperty]
    private bool _isRecovering;

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _error;

    [RelayCommand]
    private void ShowRegistration()
    {
        IsRegistering = true;
        Error = null;
    }

    [RelayCommand]
    private void ShowSignIn()
    {
        IsRegistering = false;
        IsRecovering = false;
        TwoFactorRequired = false;
        Notice = null;
        Error = null;
    }

    [RelayCommand]
    private void ShowRecovery()
    {
        IsRecovering = true;
        IsRegistering = false;
        Notice = null;
        Error = null;
    }

    [RelayCommand]
    private async Task SendRecoveryAsync()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            Error = Localizer.Get("RecoveryNeedsEmail");
            return;
        }
        Error = null;
        Notice = null;
        IsBusy = true;
        try
        {
            using var api = new EvnoNoApiClient(_shell.Settings.ServerUrl);
            // A null result means the reset request was accepted; any other value is the message
            // to show.
            var failure = await api.ForgotPasswordAsync(Email.Trim()).ConfigureAwait(true);
            if (failure is not null)
            {
                Error = failure;
                return;
            }
            // Leaving recovery mode brings back the sign-in form, with the sent notice still
            // visible.
            IsRecovering = false;
            Notice = Localizer.Get("RecoverySent");
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        Error = null;
        IsBusy = true;
        try
        {
            string? failure;
            if (IsRegistering)
            {
                failure = await RegisterAsync().ConfigureAwait(true);
            }
            else
            {
                failure = await _shell.Agent.SignInAsync(
                    Email.Trim(),
                    Password,
                    TwoFactorRequired ? TwoFactorCode.Trim() : null).ConfigureAwait(true);
            }
            if (failure == "two-factor-required")
            {
                TwoFactorRequired = true;
                Error = Localizer.Get("TwoFactorHint");
                return;
            }
            if (failure is not null)
            {
                Error = failure;
                return;
            }
            // Secrets are wiped before the shell takes over, so they do not linger in the form.
            Password = string.Empty;
            TwoFactorCode = string.Empty;
            // Awaited before SignedIn is raised, so its handlers see the shell already updated.
            await _shell.OnSignedInAsync().ConfigureAwait(true);
            SignedIn?.Invoke();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<string?> RegisterAsync()
    {
        // Checked locally, so a 9-character password returns this message without contacting the
        // server.
        if (Password.Length < 10)
        {
            return Localizer.Get("PasswordMinLength");
        }
        using var api = new EvnoNoApiClient(_shell.Settings.ServerUrl);
        LoginResponse result = await api.RegisterAsync(
            Email.Trim(),
            Password,
            string.IsNullOrWhiteSpace(DisplayName) ? Email.Split('@')[0] : DisplayName.Trim(),
            string.IsNullOrWhiteSpace(InviteCode) ? null : InviteCode.Trim()).ConfigureAwait(true);
        if (!result.Success)
        {
            // A failed reply with no error text falls back to the generic localized message.
            return result.Error ?? Localizer.Get("Error");
        }
        // Stored before the agent starts; a reply without tokens stores null.
        _shell.Settings.RefreshToken = result.Tokens?.RefreshToken;
        _shell.Settings.Save();
        // The agent's start result becomes the failure value, so null means both registration and
        // agent start succeeded.
        return await _shell.Agent.StartAsync().ConfigureAwait(true);
    }
}
