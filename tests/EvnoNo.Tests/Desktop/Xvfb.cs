using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvnoNo.Tests.Desktop;

/// <summary>
/// A private X display for a test: Xvfb picks a free display number itself (-displayfd), and is
/// killed again on dispose. Also draws on it and reads its pointer, as a person at it would see.
/// </summary>
public sealed class Xvfb : IDisposable
{
    private readonly Process _process;
    private readonly nint _connection;

    private Xvfb(Process process, string display)
    {
        _process = process;
        Display = display;
        _connection = XOpenDisplay(display);
    }

    public string Display { get; }

    /// <param name="screens">Each X screen's size, e.g. "320x240"; one of that size when none are given.</param>
    public static Xvfb Start(params string[] screens)
    {
        var start = new ProcessStartInfo("Xvfb")
        {
            ArgumentList = { "-displayfd", "1", "-nolisten", "tcp", "-noreset" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        screens = screens.Length > 0 ? screens : ["320x240"];
        for (int screen = 0; screen < screens.Length; screen++)
        {
            start.ArgumentList.Add("-screen");
            start.ArgumentList.Add(screen.ToString());
            start.ArgumentList.Add(screens[screen] + "x24");
        }
        var process = Process.Start(start)!;
        _ = process.StandardError.ReadToEndAsync();
        var number = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        return new Xvfb(process, ":" + number!.Trim());
    }

    /// <summary>Paints a rectangle of colour 0xRRGGBB straight onto the root window.</summary>
    public void FillRectangle(int x, int y, int width, int height, uint rgb)
    {
        var gc = XDefaultGC(_connection, 0);
        XSetForeground(_connection, gc, rgb);
        XFillRectangle(_connection, XDefaultRootWindow(_connection), gc, x, y, (uint)width, (uint)height);
        XSync(_connection, 0);
    }

    /// <summary>Where the pointer is, on which screen, and which buttons are down (Button1Mask is 0x100).</summary>
    public (int X, int Y, uint Buttons, int Screen) QueryPointer()
    {
        XQueryPointer(_connection, XDefaultRootWindow(_connection), out var root, out _, out int x, out int y, out _, out _, out uint mask);
        int screen = 0;
        while (XRootWindow(_connection, screen) != root) screen++;
        return (x, y, mask, screen);
    }

    /// <summary>Whether the key that types <paramref name="keysym"/> (e.g. 'a') is held down.</summary>
    public bool IsKeyDown(uint keysym)
    {
        var keys = new byte[32];
        XQueryKeymap(_connection, keys);
        var keycode = XKeysymToKeycode(_connection, keysym);
        return (keys[keycode / 8] & (1 << (keycode % 8))) != 0;
    }

    public void Dispose()
    {
        XCloseDisplay(_connection);
        _process.Kill();
        _process.WaitForExit(5000);
        _process.Dispose();
    }

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string name);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern nuint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6")]
    private static extern nint XDefaultGC(nint display, int screen);

    [DllImport("libX11.so.6")]
    private static extern int XSetForeground(nint display, nint gc, nuint pixel);

    [DllImport("libX11.so.6")]
    private static extern int XFillRectangle(nint display, nuint drawable, nint gc, int x, int y, uint width, uint height);

    [DllImport("libX11.so.6")]
    private static extern int XSync(nint display, int discard);

    [DllImport("libX11.so.6")]
    private static extern int XQueryPointer(nint display, nuint window, out nuint root, out nuint child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    [DllImport("libX11.so.6")]
    private static extern int XQueryKeymap(nint display, byte[] keys);

    [DllImport("libX11.so.6")]
    private static extern byte XKeysymToKeycode(nint display, nuint keysym);

    [DllImport("libX11.so.6")]
    private static extern nuint XRootWindow(nint display, int screen);
}
