/*
 * Builds the desktop UI by binding a new ShellViewModel to MainWindow, then keeps the tray menu's
 * first two labels in step with the view model's online state and numeric id, and handles the tray
 * actions for showing, hiding, copying the id, checking for updates and exiting. Label refreshes
 * are posted to the UI dispatcher. Each shutdown path in this class calls AllowClose on the window
 * before Shutdown. A background start hides the window on its first Opened event only.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;
using EvnoNo.App.Views;

namespace EvnoNo.App
{
    public class App : Application
    {
        // Tray menu order: name label first, copy-id second.
        private const int StatusItem = 0;
        private const int IdentityItem = 1;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var shell = new ShellViewModel();
                var window = new MainWindow { DataContext = shell };
                desktop.MainWindow = window;

                // Fills the labels once up front, so they are correct even if neither watched
                // property ever changes.
                UpdateTrayMenu(shell);
                shell.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName is nameof(ShellViewModel.IsOnline)
                        or nameof(ShellViewModel.NumericId))
                    {
                        // Posted rather than run inline, so the tray menu is updated on the UI
                        // thread whichever thread raised PropertyChanged.
                        Dispatcher.UIThread.Post(() => UpdateTrayMenu(shell));
                    }
                };

                // Helper respawned us elevated — retire this non-elevated
                // instance so its named pipe is free for the elevated one.
                shell.Agent.ElevationRestartRequested += () =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        // As in OnTrayExit, AllowClose comes before Shutdown.
                        window.AllowClose();
                        desktop.Shutdown();
                    });

                if (Program.StartedInBackground)
                {
                    // Declared as null first so the lambda can refer to itself and unsubscribe.
                    EventHandler? hideOnOpen = null;
                    hideOnOpen = (_, _) =>
                    {
                        // Unsubscribing makes this a one-shot handler: only the first open is
                        // hidden, and later ShowMainWindow calls leave the window visible.
                        window.Opened -= hideOnOpen;
                        window.Hide();
                    };
                    window.Opened += hideOnOpen;
                    window.ShowInTaskbar = false;
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        private NativeMenu? TrayMenu
        {
            get
            {
                var icons = TrayIcon.GetIcons(this);
                // Only the first tray icon's menu is used; this yields null when there are no
                // icons or that icon has no menu.
                return icons is { Count: >= 1 } ? icons[0]?.Menu : null;
            }
        }

        private void UpdateTrayMenu(ShellViewModel shell)
        {
            var menu = TrayMenu;
            if (menu is null) return;
            // Each slot is checked against Count on its own, so a menu with a single item gets
            // only its status label updated.
            if (menu.Items.Count > 0 && menu.Items[StatusItem] is NativeMenuItem status)
            {
                // For example, when online this reads "EvnoNo · " followed by the localized
                // "Online" text.
                status.Header = "EvnoNo · " + Localizer.Get(shell.IsOnline ? "Online" : "Offline");
            }
            if (menu.Items.Count > IdentityItem && menu.Items[IdentityItem] is NativeMenuItem identity)
            {
                // When no id is set yet, a dash is shown in place of the id.
                identity.Header = Localizer.Get("YourId") + ": " +
                    (string.IsNullOrEmpty(shell.NumericId) ? "—" : shell.NumericId);
            }
        }

        private void OnTrayShow(object? sender, EventArgs e) => ShowMainWindow();

        private void OnTrayCopyId(object? sender, EventArgs e)
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow is MainWindow window
                && window.DataContext is ShellViewModel shell
                && !string.IsNullOrEmpty(shell.NumericId))
            {
                window.CopyText(shell.NumericId);
            }
        }

        private void OnTrayToggle(object? sender, EventArgs e)
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow is not { } window) return;
            // A window that is visible but minimized counts as hidden here, so the toggle restores
            // it instead of hiding it.
            if (window.IsVisible && window.WindowState != WindowState.Minimized)
            {
                window.Hide();
                window.ShowInTaskbar = false;
            }
            else
            {
                ShowMainWindow();
            }
        }

        private void OnTrayClicked(object? sender, EventArgs e)
        {
            // Left-click opens and focuses the window.
            ShowMainWindow();
        }

        private void OnTrayCheckUpdates(object? sender, EventArgs e)
        {
            // The window is shown before the command runs, even if no ShellViewModel is found.
            ShowMainWindow();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow?.DataContext is ShellViewModel shell)
            {
                shell.CheckForUpdatesNowCommand.Execute(null);
            }
        }

        private void OnTrayExit(object? sender, EventArgs e)
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (desktop.MainWindow is MainWindow window)
                {
                    window.AllowClose();
                }
                desktop.Shutdown();
            }
        }

        private void ShowMainWindow()
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow is not { } window) return;
            // Undoes the ShowInTaskbar = false set by the hide and background-start paths.
            window.ShowInTaskbar = true;
            window.Show();
            // Show by itself leaves a minimized window minimized, so its state is reset before
            // Activate.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
    }
}
