using Avalonia.Controls;
using Avalonia.Threading;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

/// <summary>
/// A dedicated, always-on-top window that presents the host-side consent prompt. It is
/// summoned for a remote session before the host user has taken the screen, so it first
/// activates itself (stealing focus from whatever else is frontmost) and then drops its
/// always-on-top latch once activated — keeping it reliably in front without nagging the
/// user afterwards. It closes itself once the prompt is answered or dismissed.
/// </summary>
public partial class ConsentWindow : Window
{
    /// <summary>No-arg constructor required by Avalonia's XAML tooling.</summary>
    public ConsentWindow()
    {
        InitializeComponent();
    }

    public ConsentWindow(ConsentPromptViewModel model) : this()
    {
        // The ConsentView inside inherits this DataContext, so its bindings read this prompt
        // model.
        DataContext = model;

        // Closing the window (Esc / the host app quitting) must release the waiter too, so the
        // remote viewer gets a decline rather than hanging until the long consent timeout.
        // Both fire on the UI thread, so there's no re-entrancy concern.
        model.Closed += () => Dispatcher.UIThread.Post(Close);

        Closing += (_, _) =>
        {
            // Closing also runs when the model's Closed event posted this Close, so the IsClosed
            // check stops an answered prompt from being dismissed a second time. Only closing an
            // open prompt counts as a decline.
            if (!model.IsClosed) model.Dismiss();
        };

        // Steal focus, then let it go. Activate() raises the window above other apps
        // (covering macOS, where `Topmost` alone won't raise across apps), and clearing
        // Topmost keeps it in front as it stays active — so the user sees the prompt
        // without the window permanently floating over everything.
        Opened += (_, _) =>
        {
            Activate();
            Topmost = false;
        };
    }
}
