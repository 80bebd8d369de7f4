using Avalonia.Controls;

namespace EvnoNo.App.Views;

public partial class RecordingsView : UserControl
{
    public RecordingsView()
    {
        // Loads the XAML; its compiled bindings expect a RecordingsViewModel DataContext.
        InitializeComponent();
        // The folder button asks through the picker the Settings page uses.
        SettingsView.ProvideFolderPicker(this);
    }
}
