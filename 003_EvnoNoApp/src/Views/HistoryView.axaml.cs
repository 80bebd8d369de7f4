/*
 * Code-behind for an Avalonia user control that only builds its markup.
 */
using Avalonia.Controls;

namespace EvnoNo.App.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// InitializeComponent must run first so the markup's child controls exist.
    /// </summary>
    public HistoryView() => InitializeComponent();
}
