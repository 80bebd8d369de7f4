/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace EvnoNo.App.Views;

public partial class InvitationsView : UserControl
{
    public InvitationsView() => InitializeComponent();
}
