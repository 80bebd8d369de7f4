using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Session;
using EvnoNo.App.Converters;
using EvnoNo.App.Localization;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Host side: somebody wants to connect to this machine. The toggles start from the most this
/// machine would grant; the answer is what was left on, or null when refused.
/// </summary>
public sealed partial class ConsentPromptViewModel : ModalViewModel
{
    private readonly IncomingConnection _connection;
    private readonly TaskCompletionSource<SessionPermissions?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    [ObservableProperty] private string _selectedProfile;
    [ObservableProperty] private bool _grantKeyboard;
    [ObservableProperty] private bool _grantClipboard;
    [ObservableProperty] private bool _grantFiles;
    [ObservableProperty] private bool _grantAudio;
    [ObservableProperty] private bool _grantElevation;
    [ObservableProperty] private bool _grantPower;
    [ObservableProperty] private bool _grantTunnel;

    public ConsentPromptViewModel(IncomingConnection connection, string localDisplayName)
    {
        _connection = connection;
        LocalName = localDisplayName;
        Profiles = [Localizer.Get("ProfileDefault"), Localizer.Get("ProfileFullAccess"), Localizer.Get("ProfileViewOnly")];
        _selectedProfile = Profiles[0];
        Apply(connection.Permissions);
    }

    /// <summary>What was allowed, or null when the connection was refused.</summary>
    public Task<SessionPermissions?> Answer => _answer.Task;

    /// <summary>The name this machine shows to the viewer.</summary>
    public string LocalName { get; }

    public string Name => string.IsNullOrWhiteSpace(_connection.ViewerName) ? "?" : _connection.ViewerName;

    public string Initial => AppConverters.InitialsOf(Name)[..1];

    /// <summary>Who is asking and from where: the account it is signed in with, then the address.</summary>
    public string WhoLine
    {
        get
        {
            var who = Localizer.Format("IncomingConnectionBody", _connection.AccountEmail ?? Name);
            return string.IsNullOrWhiteSpace(_connection.RemoteAddress) ? who : $"{who} · {_connection.RemoteAddress}";
        }
    }

    public string Fingerprint => _connection.Fingerprint;

    public string[] Profiles { get; }

    partial void OnSelectedProfileChanged(string value)
    {
        var index = Array.IndexOf(Profiles, value);
        // Full access still cannot go past what this machine's settings allow; the agent caps it.
        Apply(index switch
        {
            1 => new SessionPermissions
            {
                ControlInput = true, TransferFiles = true, ShareClipboard = true, CaptureAudio = true,
                AllowElevation = true, AllowPowerActions = true, AllowTcpTunnels = true
            },
            2 => SessionPermissions.None with { ViewScreen = true },
            _ => _connection.Permissions,
        });
    }

    private void Apply(SessionPermissions permissions)
    {
        GrantKeyboard = permissions.ControlInput;
        GrantClipboard = permissions.ShareClipboard;
        GrantFiles = permissions.TransferFiles;
        GrantAudio = permissions.CaptureAudio;
        GrantElevation = permissions.AllowElevation;
        GrantPower = permissions.AllowPowerActions;
        GrantTunnel = permissions.AllowTcpTunnels;
    }

    [RelayCommand]
    private void Accept()
    {
        _answer.TrySetResult(_connection.Permissions with
        {
            ViewScreen = true,
            ControlInput = GrantKeyboard,
            ShareClipboard = GrantClipboard,
            TransferFiles = GrantFiles,
            CaptureAudio = GrantAudio,
            AllowElevation = GrantElevation,
            AllowPowerActions = GrantPower,
            AllowTcpTunnels = GrantTunnel,
        });
        Close();
    }

    [RelayCommand]
    private void Decline() => Dismiss();

    public override void Dismiss()
    {
        // Closing the window or a cancelled connection refuses, so the viewer is not left waiting.
        _answer.TrySetResult(null);
        base.Dismiss();
    }
}
