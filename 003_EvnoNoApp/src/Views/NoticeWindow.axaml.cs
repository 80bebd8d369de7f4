using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

namespace EvnoNo.App.Views;

/// <summary>
/// Minimal always-on-top corner notifier for background events. Deliberately
/// tiny, non-activating and modeless — it must never steal focus, and it
/// dismisses itself after a few seconds or when clicked (the slide-in fade is
/// in the window styles).
/// </summary>
public partial class NoticeWindow : Window
{
    private static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(7);

    public NoticeWindow()
    {
        InitializeComponent();
    }

    public static void Show(string title, string detail)
    {
        var window = new NoticeWindow();
        window.Heading.Text = title;
        window.Detail.Text = detail;
        // A blank detail hides that line.
        window.Detail.IsVisible = !string.IsNullOrWhiteSpace(detail);

        window.PointerPressed += (_, _) => window.Close();

        // Bottom-right of the primary display, clear of the taskbar; re-pin
        // once the content has really been measured (SizeToContent settles
        // after first layout on some platforms).
        window.SizeChanged += (_, _) => window.PlaceInCorner();
        window.Opened += (_, _) => window.PlaceInCorner();

        window.Show();
        DispatcherTimer.RunOnce(() =>
        {
            // The timer still fires after a click has already dismissed the window, so skip
            // closing it again.
            if (window.IsVisible)
            {
                window.Close();
            }
        }, ShownFor);
    }

    private void PlaceInCorner()
    {
        var screen = Screens.Primary;
        // With no primary screen the window keeps its default placement.
        if (screen is null)
        {
            return;
        }

        PixelRect work = screen.WorkingArea;
        double scale = screen.Scaling;
        const int marginDips = 12;
        // ClientSize is in device-independent units but Position is in physical pixels, so both
        // are scaled; a 300-wide window at 1.5 scaling takes 450 px, and the 12 margin becomes 18
        // px.
        int widthPx = (int)(ClientSize.Width * scale);
        int heightPx = (int)(ClientSize.Height * scale);
        Position = new PixelPoint(
            work.Right - widthPx - (int)(marginDips * scale),
            work.Bottom - heightPx - (int)(marginDips * scale));
    }
}
