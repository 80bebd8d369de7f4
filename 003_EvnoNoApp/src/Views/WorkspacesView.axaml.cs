/*
 * Code-behind for an Avalonia user control whose layout is defined in markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EvnoNo.App.Views;

public partial class WorkspacesView : UserControl
{
    public WorkspacesView()
    {
        // Builds the controls declared in the paired markup file.
        InitializeComponent();
    }
}
