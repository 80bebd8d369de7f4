using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Shapes;
using SkiaSharp;
using Avalonia.Media;
using Avalonia.Threading;
using EvnoNo.Agent;
using EvnoNo.App.Models;
using EvnoNo.App.Services;
using EvnoNo.App.ViewModels;
using EvnoNo.Protocol;

namespace EvnoNo.App.Views;

public partial class HomeView : UserControl
{
}
