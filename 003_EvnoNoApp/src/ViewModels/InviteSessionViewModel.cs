using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;
using EvnoNo.App.Localization;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Invites another machine, by ID or alias, to connect to this one with the access chosen here.
/// The server rings the other machine; its answer arrives as a connection, not here.
/// </summary>
public sealed partial class InviteSessionViewModel : ModalViewModel
{
    /// <summary>How long the other side has to answer.</summary>
    private const int ExpiresInSeconds = 120;

    private readonly ShellViewModel _shell;

    [ObservableProperty] private string _target = string.Empty;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _successMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _selectedProfileIndex;
    [ObservableProperty] private bool _allowControl;
    [ObservableProperty] private bool _allowFiles;
    [ObservableProperty] private bool _allowClipboard;
    [ObservableProperty] private bool _allowAudio;
    [ObservableProperty] private bool _allowRecording;
    [ObservableProperty] private bool _allowDrawing;
    [ObservableProperty] private bool _allowBlankScreen;
    [ObservableProperty] private bool _allowLockInput;

    public InviteSessionViewModel(ShellViewModel shell)
    {
        _shell = shell;
        // The index starts at 0 and its change handler does not run for that starting value, so
        // the default profile is applied here.
        ApplyProfile(0);
    }

    /// <summary>Default, full access, view only — each fills the toggles below it.</summary>
    public IEnumerable<string> Profiles { get; } =
        [Localizer.Get("ProfileDefault"), Localizer.Get("ProfileFullAccess"), Localizer.Get("ProfileViewOnly")];

    /// <summary>
    /// Whole minutes by integer division: 120 seconds reads as 2.
    /// </summary>
    public string StatusText => Localizer.Format("InviteDuration", ExpiresInSeconds / 60);

    /// <summary>
    /// Picking a profile overwrites any toggles changed by hand.
    /// </summary>
    partial void OnSelectedProfileIndexChanged(int value) => ApplyProfile(value);

    private void ApplyProfile(int index)
    {
        // The default profile is what the server grants when the request names nothing.
        var set = index switch
        {
            1 => new SessionPermissionSet { RecordSession = true, BlankHostScreen = true, LockHostInput = true },
            2 => new SessionPermissionSet
            {
                ControlKeyboardAndMouse = false, TransferFiles = false, ShareClipboard = false,
                ShareAudio = false, Draw = false
            },
            _ => new SessionPermissionSet(),
        };
        // Fields a profile does not name keep SessionPermissionSet's own defaults; profile 1 adds
        // recording, blank screen and input lock, profile 2 turns the sharing ones off.
        AllowControl = set.ControlKeyboardAndMouse;
        AllowFiles = set.TransferFiles;
        AllowClipboard = set.ShareClipboard;
        AllowAudio = set.ShareAudio;
        AllowRecording = set.RecordSession;
        AllowDrawing = set.Draw;
        AllowBlankScreen = set.BlankHostScreen;
        AllowLockInput = set.LockHostInput;
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        ErrorMessage = null;
        SuccessMessage = null;
        // The target is checked before the device record, so an empty target reports that first.
        if (string.IsNullOrWhiteSpace(Target))
        {
            ErrorMessage = Localizer.Get("InviteNeedsTarget");
            return;
        }

        // The server names the inviting machine by its device record.
        if (_shell.Agent.Device?.Id is not { } sourceDeviceId)
        {
            ErrorMessage = Localizer.Get("InviteNeedsRegistration");
            return;
        }

        IsBusy = true;
        try
        {
            // Trimmed once so the request and the success message use the same text.
            var target = Target.Trim();
            var result = await _shell.Agent.InviteAsync(new SessionInvitationRequest
            {
                TargetDevice = target,
                SourceDeviceId = sourceDeviceId,
                Permissions = new SessionPermissionSet
                {
                    ControlKeyboardAndMouse = AllowControl,
                    TransferFiles = AllowFiles,
                    ShareClipboard = AllowClipboard,
                    ShareAudio = AllowAudio,
                    RecordSession = AllowRecording,
                    Draw = AllowDrawing,
                    BlankHostScreen = AllowBlankScreen,
                    LockHostInput = AllowLockInput,
                },
                ExpiresInSeconds = ExpiresInSeconds,
                Message = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
            }).ConfigureAwait(true);

            if (result.Success)
            {
                // Falls back to what the user typed when the server gives no name.
                SuccessMessage = Localizer.Format("InviteDelivered", result.TargetName ?? target);
            }
            else
            {
                // A refused invitation comes back as a result rather than an exception; the
                // server's reason is shown over the generic text.
                ErrorMessage = result.Error ?? Localizer.Get("InviteFailed");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or OperationCanceledException)
        {
            // The request's message is shown and the form keeps what was entered.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
