/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace EvnoNo.App.Views;

/// <summary>
/// 简易安装向导内容。
/// </summary>
public partial class InstallView : UserControl
{
    public InstallView()
    {
        // Loads the paired AXAML, so named controls exist only after this call.
        InitializeComponent();
    }
}
