using EvnoNo.App.Localization;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>One workspace invitation, worded for the list.</summary>
public sealed class InvitationRowViewModel : ViewModelBase
{
    private readonly InvitationSummary _invitation;

    public InvitationRowViewModel(InvitationSummary invitation)
    {
        _invitation = invitation;
    }

    public Guid Id => _invitation.Id;

    /// <summary>A link-only invitation has no address of its own.</summary>
    public string Email => string.IsNullOrWhiteSpace(_invitation.Email) ? Localizer.Get("InviteByLink") : _invitation.Email;

    public string Code => _invitation.Code;

    public string Link => _invitation.Link;

    public string Message => _invitation.Message ?? string.Empty;

    public DateTimeOffset ExpiresAt => _invitation.ExpiresAt;

    /// <summary>
    /// Role names must match exactly, case included; any other value reads as member.
    /// </summary>
    public string RoleLabel => Localizer.Get(_invitation.Role switch
    {
        "Administrator" => "RoleAdministrator",
        "Operator" => "RoleOperator",
        _ => "RoleMember"
    });

    public bool IsPending => string.Equals(_invitation.Status, "Pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Status is compared ignoring case; an unrecognised status reads as pending.
    /// </summary>
    public string StatusLabel => Localizer.Get(_invitation.Status.ToLowerInvariant() switch
    {
        "accepted" => "InviteAccepted",
        "revoked" => "InviteRevoked",
        "expired" => "InviteExpired",
        _ => "InvitePending"
    });

    /// <summary>Only an invitation that went to an address can be mailed again.</summary>
    public bool CanResend => IsPending && !string.IsNullOrWhiteSpace(_invitation.Email);
}
