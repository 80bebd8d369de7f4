namespace EvnoNo.App.ViewModels;

/// <summary>The sections of the settings page, in the order of its section list.</summary>
public enum SettingsSection
{
    Install,
    Interface,
    Security,
    Privacy,
    Appearance,
    Audio,
    Connection,
    Transfer,
    Recording,
    Printing,
    Wol,
    About,
}
