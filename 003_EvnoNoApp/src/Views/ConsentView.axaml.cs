/*
 * Avalonia user control whose content is defined in its paired XAML.
 */
using Avalonia.Controls;
namespace EvnoNo.App.Views;
public partial class ConsentView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that XAML content when the control is constructed.
    /// </summary>
    public ConsentView() { InitializeComponent(); }
}
