/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
namespace EvnoNo.App.Views;

public partial class InviteSessionView : Avalonia.Controls.UserControl
{
    public InviteSessionView()
    {
        InitializeComponent();
    }
}
