namespace EvnoNo.App.ViewModels;

/// <summary>The pages of the main window's sidebar.</summary>
public enum ShellPage
{
    Home,
    Devices,
    Transfers,
    Sessions,
    Recordings,
    Invitations,
    Settings,
}
