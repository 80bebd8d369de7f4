using Avalonia.Controls;

namespace EvnoNo.App.Views;

// Lays out the prompt's XAML (InitializeComponent).
public partial class InvitationPromptView : UserControl {
    public InvitationPromptView() {
        // Must run first; the XAML's controls and bindings exist only afterwards.
        InitializeComponent();
    }
}
