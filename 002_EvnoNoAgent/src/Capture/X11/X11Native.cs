using System.Runtime.InteropServices;

namespace EvnoNo.Agent.Capture.X11;

/// <summary>
/// The few Xlib and XTest calls the X11 capture and input injection use.
/// </summary>
/// <remarks>
/// Xlib ends the process on any protocol error unless a handler says otherwise, and a screen
/// that changed size under an XGetImage is such an error; so a handler that ignores the errors of
/// the displays opened here is put in before the first one is opened, and callers check return
/// values instead. Errors of other connections in the process (the app's own window) still go to
/// the handler that was there before.
/// </remarks>
internal static unsafe class X11Native
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXtst = "libXtst.so.6";

    public const int ZPixmap = 2;
    public static readonly nuint AllPlanes = nuint.MaxValue;

    private static readonly Lock HandlerGate = new();
    private static readonly HashSet<nint> Opened = [];
    private static bool _handlerSet;
    private static delegate* unmanaged<nint, nint, int> _previousHandler;

    /// <summary>The head of Xlib's XImage, up to the fields read here.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct XImage
    {
        public int Width;
        public int Height;
        public int XOffset;
        public int Format;
        public nint Data;
        public int ByteOrder;
        public int BitmapUnit;
        public int BitmapBitOrder;
        public int BitmapPad;
        public int Depth;
        public int BytesPerLine;
        public int BitsPerPixel;
    }

    /// <summary>
    /// Opens the display <paramref name="name"/>; 0 when there is none or it cannot be reached.
    /// </summary>
    /// <remarks>
    /// Callers pass $DISPLAY as .NET reads it: Xlib's own getenv does not see variables set from
    /// .NET.
    /// </remarks>
    public static nint OpenDisplay(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 0;
        }

        try
        {
            lock (HandlerGate)
            {
                if (!_handlerSet)
                {
                    _previousHandler = XSetErrorHandler(&IgnoreError);
                    _handlerSet = true;
                }

                var display = XOpenDisplay(name);
                if (display != 0)
                {
                    Opened.Add(display);
                }
                return display;
            }
        }
        catch (DllNotFoundException)
        {
            // No libX11 on this machine is the same as no display.
            return 0;
        }
    }

    public static void CloseDisplay(nint display)
    {
        lock (HandlerGate)
        {
            Opened.Remove(display);
            XCloseDisplay(display);
        }
    }

    [UnmanagedCallersOnly]
    private static int IgnoreError(nint display, nint errorEvent)
    {
        lock (HandlerGate)
        {
            if (Opened.Contains(display) || _previousHandler is null)
            {
                return 0;
            }
        }
        return _previousHandler(display, errorEvent);
    }

    [DllImport(LibX11)]
    private static extern delegate* unmanaged<nint, nint, int> XSetErrorHandler(delegate* unmanaged<nint, nint, int> handler);

    [DllImport(LibX11)]
    private static extern nint XOpenDisplay(string name);

    /// <summary>The pointer's shape (an XFixesCursorImage, freed with XFree), or 0.</summary>
    [DllImport("libXfixes.so.3")]
    public static extern nint XFixesGetCursorImage(nint display);

    [DllImport(LibX11)]
    private static extern int XCloseDisplay(nint display);

    [DllImport(LibX11)]
    public static extern int XScreenCount(nint display);

    [DllImport(LibX11)]
    public static extern int XDefaultScreen(nint display);

    [DllImport(LibX11)]
    public static extern nuint XRootWindow(nint display, int screen);

    [DllImport(LibX11)]
    public static extern int XDisplayWidth(nint display, int screen);

    [DllImport(LibX11)]
    public static extern int XDisplayHeight(nint display, int screen);

    [DllImport(LibX11)]
    public static extern XImage* XGetImage(nint display, nuint drawable, int x, int y, uint width, uint height, nuint planeMask, int format);

    [DllImport(LibX11)]
    public static extern int XDestroyImage(XImage* image);

    [DllImport(LibX11)]
    public static extern int XQueryPointer(nint display, nuint window, out nuint root, out nuint child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    [DllImport(LibX11)]
    public static extern int XWarpPointer(nint display, nuint sourceWindow, nuint destinationWindow, int sourceX, int sourceY,
        uint sourceWidth, uint sourceHeight, int destinationX, int destinationY);

    [DllImport(LibX11)]
    public static extern int XSync(nint display, int discard);

    [DllImport(LibX11)]
    public static extern int XFree(nint data);

    [DllImport(LibX11)]
    public static extern byte XKeysymToKeycode(nint display, nuint keysym);

    [DllImport(LibX11)]
    public static extern nuint XkbKeycodeToKeysym(nint display, byte keycode, int group, int level);

    [DllImport(LibX11)]
    public static extern int XDisplayKeycodes(nint display, out int minKeycode, out int maxKeycode);

    [DllImport(LibX11)]
    public static extern nuint* XGetKeyboardMapping(nint display, byte firstKeycode, int count, out int keysymsPerKeycode);

    [DllImport(LibX11)]
    public static extern int XChangeKeyboardMapping(nint display, int firstKeycode, int keysymsPerKeycode, nuint* keysyms, int count);

    [DllImport(LibXtst)]
    public static extern int XTestQueryExtension(nint display, out int eventBase, out int errorBase, out int major, out int minor);

    [DllImport(LibXtst)]
    public static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, nuint delay);

    [DllImport(LibXtst)]
    public static extern int XTestFakeButtonEvent(nint display, uint button, int isPress, nuint delay);

    [DllImport(LibXtst)]
    public static extern int XTestFakeKeyEvent(nint display, uint keycode, int isPress, nuint delay);
}
