using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.App.Localization;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Another machine invites this one to connect to it. Accepting connects back to the inviter;
/// the prompt declines by itself when the invitation expires.
/// </summary>
public sealed partial class InvitationPromptViewModel : ModalViewModel
{
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };

    public InvitationPromptViewModel(SessionInvitationNotice invitation)
    {
        Invitation = invitation;
        _countdown.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(ExpiryText));
            if (invitation.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                Dismiss();
            }
        };
        _countdown.Start();
    }

    public SessionInvitationNotice Invitation { get; }

    /// <summary>True to connect to the inviter, false when declined, dismissed or expired.</summary>
    public Task<bool> Answer => _answer.Task;

    public string Subtitle => Localizer.Format("InvitationFrom", Invitation.FromName, Invitation.FromNumericId);

    public string Message => Invitation.Message ?? string.Empty;

    public bool HasMessage => !string.IsNullOrWhiteSpace(Invitation.Message);

    /// <summary>What the inviting machine will let this one do, as one line.</summary>
    public string GrantsText
    {
        get
        {
            var permissions = Invitation.Permissions;
            var grants = new List<string>();
            if (permissions.ControlKeyboardAndMouse) grants.Add(Localizer.Get("PermControl"));
            if (permissions.TransferFiles) grants.Add(Localizer.Get("PermFiles"));
            if (permissions.ShareClipboard) grants.Add(Localizer.Get("PermClipboard"));
            if (permissions.ShareAudio) grants.Add(Localizer.Get("PermAudio"));
            if (permissions.RecordSession) grants.Add(Localizer.Get("PermRecording"));
            if (permissions.Draw) grants.Add(Localizer.Get("PermDrawing"));
            if (permissions.BlankHostScreen) grants.Add(Localizer.Get("PermBlankScreen"));
            if (permissions.LockHostInput) grants.Add(Localizer.Get("PermLockInput"));
            return grants.Count == 0 ? Localizer.Get("PermNone") : string.Join(" · ", grants);
        }
    }

    public string ExpiryText => Localizer.Format("InvitationExpiresIn",
        Math.Max(0, (int)Math.Ceiling((Invitation.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds)));

    [RelayCommand]
    private void Accept()
    {
        _answer.TrySetResult(true);
        _countdown.Stop();
        Close();
    }

    [RelayCommand]
    private void Decline() => Dismiss();

    public override void Dismiss()
    {
        // Closed any other way than Accept counts as a decline.
        _answer.TrySetResult(false);
        _countdown.Stop();
        base.Dismiss();
    }
}
