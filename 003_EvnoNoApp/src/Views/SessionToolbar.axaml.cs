using Avalonia.Controls;

namespace EvnoNo.App.Views;

/// <summary>
/// The session toolbar: disconnect and display selection, view options,
/// remote input controls, recording, audio and the actions menu.
/// </summary>
public partial class SessionToolbar : UserControl
{
    public SessionToolbar()
    {
        // Loads the XAML; the named ActionsButton field stays null until this runs.
        InitializeComponent();
    }
}
