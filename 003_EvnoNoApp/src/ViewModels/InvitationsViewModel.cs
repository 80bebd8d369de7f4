using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;
using EvnoNo.App.Localization;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>Invitations into the current workspace: create by e-mail or as a bare link, copy, resend, withdraw.</summary>
public sealed partial class InvitationsViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;

    /// <summary>The server's role names, in the order of <see cref="RoleOptions"/>.</summary>
    private static readonly string[] Roles = ["Member", "Operator", "Administrator"];

    /// <summary>Days an invitation stays open, in the order of <see cref="ExpiryOptions"/>.</summary>
    private static readonly int[] ExpiryDays = [1, 7, 14, 30];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _inviteEmail = string.Empty;
    [ObservableProperty] private string _inviteMessage = string.Empty;
    /// <summary>
    /// Index 0 picks Member.
    /// </summary>
    [ObservableProperty] private int _selectedRoleIndex;
    /// <summary>
    /// Index 1 picks seven days as the starting choice.
    /// </summary>
    [ObservableProperty] private int _selectedExpiryIndex = 1;
    [ObservableProperty] private InvitationRowViewModel? _lastCreated;

    public InvitationsViewModel(ShellViewModel shell)
    {
        _shell = shell;
    }

    /// <summary>The clipboard belongs to the window; the page only hands it the text.</summary>
    public event Action<string>? CopyRequested;

    public ObservableCollection<InvitationRowViewModel> Invitations { get; } = [];

    /// <summary>
    /// Computed, so changes to Invitations or IsLoading do not raise it; RefreshAsync raises it by
    /// hand.
    /// </summary>
    public bool IsEmpty => Invitations.Count == 0 && !IsLoading;

    /// <summary>
    /// Must stay in the same order as Roles, since one selected index picks from both.
    /// </summary>
    public IEnumerable<string> RoleOptions { get; } =
        [Localizer.Get("RoleMember"), Localizer.Get("RoleOperator"), Localizer.Get("RoleAdministrator")];

    /// <summary>
    /// Must stay in the same order as ExpiryDays, since one selected index picks from both.
    /// </summary>
    public IEnumerable<string> ExpiryOptions { get; } =
        [Localizer.Get("ExpiryOneDay"), Localizer.Get("ExpirySevenDays"), Localizer.Get("ExpiryFourteenDays"), Localizer.Get("ExpiryThirtyDays")];

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Invitations belong to an account; anonymous use has none.
        if (!_shell.IsSignedIn)
        {
            Invitations.Clear();
            OnPropertyChanged(nameof(IsEmpty));
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var invitations = await _shell.Agent.Api.GetInvitationsAsync().ConfigureAwait(true);
            // Cleared only after the request succeeds, so a failed refresh keeps the old rows.
            Invitations.Clear();
            // Newest first, by creation time.
            foreach (var invitation in invitations.OrderByDescending(invitation => invitation.CreatedAt))
            {
                Invitations.Add(new InvitationRowViewModel(invitation));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            // The request's message is shown and the rows already listed stay.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private async Task SendInviteAsync()
    {
        // Ignores a second send while one is running.
        if (IsSending)
        {
            return;
        }

        IsSending = true;
        ErrorMessage = null;
        StatusMessage = null;
        // Selected indices are clamped into the tables, so -1 from an empty selection sends Member
        // and one day.
        try
        {
            // A blank address creates a link-only invitation the user passes on themselves.
            var created = await _shell.Agent.Api.CreateInvitationAsync(new CreateInvitationRequest
            {
                Email = string.IsNullOrWhiteSpace(InviteEmail) ? null : InviteEmail.Trim(),
                Message = string.IsNullOrWhiteSpace(InviteMessage) ? null : InviteMessage.Trim(),
                Role = Roles[Math.Clamp(SelectedRoleIndex, 0, Roles.Length - 1)],
                ExpiresInDays = ExpiryDays[Math.Clamp(SelectedExpiryIndex, 0, ExpiryDays.Length - 1)],
            }).ConfigureAwait(true);

            // Held apart from the list so the new code and link stay on offer after the list
            // reloads.
            LastCreated = new InvitationRowViewModel(created);
            StatusMessage = Localizer.Get(created.EmailSent ? "InviteMailSent" : "InviteShareCode");
            // The server's reason is shown when it tried to send the mail and could not.
            ErrorMessage = created.EmailError;
            // The fields are cleared only on success, so a failed send keeps what was typed.
            InviteEmail = string.Empty;
            InviteMessage = string.Empty;
            // RefreshAsync catches the same request failures itself, so a failed reload never
            // reaches the catch below.
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private void Copy(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        CopyRequested?.Invoke(text);
        StatusMessage = Localizer.Get("Copied");
    }

    [RelayCommand]
    private async Task ResendAsync(InvitationRowViewModel row)
    {
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            var sent = await _shell.Agent.Api.ResendInvitationAsync(row.Id).ConfigureAwait(true);
            // The same wording as a fresh send: mail went out, or share the code by hand.
            StatusMessage = Localizer.Get(sent.EmailSent ? "InviteMailSent" : "InviteShareCode");
            ErrorMessage = sent.EmailError;
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RevokeAsync(InvitationRowViewModel row)
    {
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            // False is a refusal without an exception; the generic error shows and the list is not
            // reloaded.
            if (!await _shell.Agent.Api.RevokeInvitationAsync(row.Id).ConfigureAwait(true))
            {
                ErrorMessage = Localizer.Get("Error");
                return;
            }

            // The code just withdrawn must not stay on offer for copying.
            if (LastCreated?.Id == row.Id)
            {
                LastCreated = null;
            }

            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            ErrorMessage = ex.Message;
        }
    }
}
