/*
 * Declares an Avalonia user control whose shown code does nothing beyond setting up its content
 * when the control is constructed.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.App.Localization;
using EvnoNo.App.Services;
using EvnoNo.Protocol;
namespace EvnoNo.App.Views;

public partial class RemotePasswordView : UserControl
{
    public RemotePasswordView()
    {
        // InitializeComponent sets up the control's content, so any code that reads its child
        // controls must run after this call.
        InitializeComponent();
    }
}
