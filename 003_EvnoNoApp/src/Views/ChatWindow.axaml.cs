/*
 * Chat window bound to its view model: an arriving message shows and focuses the window, Enter
 * without Shift runs the send command, and the history is kept scrolled to the bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class ChatWindow : Window
{
    private ChatWindowViewModel? _model;

    public ChatWindow()
    {
        InitializeComponent();
    }

    public ChatWindow(ChatWindowViewModel model) : this()
    {
        _model = model;
        DataContext = model;

        // The handler is posted to the UI thread because window calls must run there, so the event
        // can be raised from any thread.
        model.MessageArrived += () => Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible) Show();
            Activate();
            ScrollToEnd();
        });

        // Give the input box focus when the window opens.
        Opened += (_, _) => Draft?.Focus();

        // Tunnel, so Enter sends before the TextBox handles it.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;

            // Enter is consumed even when sending is not allowed.
            if (_model?.SendCommand.CanExecute(null) == true) _model.SendCommand.Execute(null);
            ScrollToEnd();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    private void ScrollToEnd()
    {
        // Background priority lets pending layout finish first, so the scroll reaches the newest
        // item.
        Dispatcher.UIThread.Post(() => History?.ScrollToEnd(),
            DispatcherPriority.Background);
    }
}
