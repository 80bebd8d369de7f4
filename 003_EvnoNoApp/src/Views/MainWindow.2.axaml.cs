using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Hands this window's storage provider to the static UiErrorHandling class.
        UiErrorHandling.StorageProvider = StorageProvider;
    }
}
