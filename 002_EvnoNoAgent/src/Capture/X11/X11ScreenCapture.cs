using System.Runtime.InteropServices;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Capture.X11;

/// <summary>
/// Reads the desktop of an X display (Xorg, Xvfb) with XGetImage on the root window of each
/// screen. Each X screen is one monitor.
/// </summary>
/// <remarks>
/// With no display to open - no $DISPLAY, no server, no libX11 - the capture reports itself
/// blocked, so the session says it cannot show anything instead of failing.
/// </remarks>
public sealed unsafe class X11ScreenCapture : IScreenCapture
{
    private readonly Lock _gate = new();
    private readonly string? _displayName;
    private nint _display;
    private MonitorDescriptor[] _monitors = [];
    private int _activeMonitor;

    // Frames are copied out of the XImage into a buffer of our own, so that the span handed out
    // stays valid until the next capture and the last frame can be repeated.
    private byte[] _frame = [];
    private int _frameWidth;
    private int _frameHeight;

    /// <summary>Opens the display in $DISPLAY.</summary>
    public X11ScreenCapture()
    {
        _displayName = Environment.GetEnvironmentVariable("DISPLAY");
        _display = X11Native.OpenDisplay(_displayName);
        RefreshMonitors();
    }

    public IReadOnlyList<MonitorDescriptor> Monitors => _monitors;

    public int ActiveMonitor
    {
        get => _activeMonitor;
        // An index that no longer exists falls back to the first screen.
        set => _activeMonitor = value >= 0 && value < _monitors.Length ? value : 0;
    }

    public string BackendName => "X11";

    public bool IsBlocked => _display == 0;

    public string? BlockedReason => IsBlocked
        ? string.IsNullOrEmpty(_displayName) ? "No X display ($DISPLAY is not set)." : $"X display {_displayName} cannot be opened."
        : null;

    public bool TryCapture(out CapturedFrame frame)
    {
        frame = default;
        lock (_gate)
        {
            if (_display == 0 || _monitors.Length == 0)
            {
                return false;
            }

            var monitor = _monitors[_activeMonitor < _monitors.Length ? _activeMonitor : 0];
            var root = X11Native.XRootWindow(_display, monitor.Index);
            var image = X11Native.XGetImage(_display, root, 0, 0, (uint)monitor.Width, (uint)monitor.Height,
                X11Native.AllPlanes, X11Native.ZPixmap);
            // Null after an X error, e.g. the screen got smaller than the size asked for: the
            // sizes are read again for the next try.
            if (image is null)
            {
                RefreshMonitorsLocked();
                return false;
            }

            try
            {
                // Only 24/32-bit true colour comes as the BGRX the encoder takes; other depths are
                // not captured.
                if (image->BitsPerPixel != 32)
                {
                    return false;
                }

                int width = image->Width;
                int height = image->Height;
                int stride = width * 4;
                if (_frame.Length < stride * height)
                {
                    _frame = new byte[stride * height];
                }

                var source = new ReadOnlySpan<byte>((void*)image->Data, image->BytesPerLine * height);
                for (int y = 0; y < height; y++)
                {
                    var row = MemoryMarshal.Cast<byte, uint>(_frame.AsSpan(y * stride, stride));
                    MemoryMarshal.Cast<byte, uint>(source.Slice(y * image->BytesPerLine, stride)).CopyTo(row);
                    // X leaves the fourth byte undefined; the picture is opaque.
                    for (int x = 0; x < row.Length; x++)
                    {
                        row[x] |= 0xFF000000;
                    }
                }

                _frameWidth = width;
                _frameHeight = height;
            }
            finally
            {
                X11Native.XDestroyImage(image);
            }

            return TryRepeatLastLocked(out frame);
        }
    }

    public bool TryRepeatLast(out CapturedFrame frame)
    {
        lock (_gate)
        {
            return TryRepeatLastLocked(out frame);
        }
    }

    private bool TryRepeatLastLocked(out CapturedFrame frame)
    {
        if (_frameWidth == 0)
        {
            frame = default;
            return false;
        }

        frame = new CapturedFrame
        {
            Pixels = _frame.AsSpan(0, _frameWidth * 4 * _frameHeight),
            Width = _frameWidth,
            Height = _frameHeight,
            Stride = _frameWidth * 4,
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            HasContent = true,
        };
        return true;
    }

    public void RefreshMonitors()
    {
        lock (_gate)
        {
            RefreshMonitorsLocked();
        }
    }

    private void RefreshMonitorsLocked()
    {
        if (_display == 0)
        {
            _monitors = [];
            return;
        }

        // X screens have no shared coordinate space; they are laid out left to right.
        int count = X11Native.XScreenCount(_display);
        int primary = X11Native.XDefaultScreen(_display);
        var monitors = new MonitorDescriptor[count];
        int left = 0;
        for (int screen = 0; screen < count; screen++)
        {
            monitors[screen] = new MonitorDescriptor
            {
                Index = screen,
                Name = $"{_displayName}.{screen}",
                X = left,
                Y = 0,
                Width = X11Native.XDisplayWidth(_display, screen),
                Height = X11Native.XDisplayHeight(_display, screen),
                IsPrimary = screen == primary,
            };
            left += monitors[screen].Width;
        }
        _monitors = monitors;
        if (_activeMonitor >= count)
        {
            _activeMonitor = 0;
        }
    }

    public CursorState? GetCursor()
    {
        lock (_gate)
        {
            if (_display == 0 || _monitors.Length == 0)
            {
                return null;
            }

            var monitor = _monitors[_activeMonitor];
            // False when the pointer is on another screen than the one shown.
            bool sameScreen = X11Native.XQueryPointer(_display, X11Native.XRootWindow(_display, monitor.Index),
                out _, out _, out int x, out int y, out _, out _, out _) != 0;
            return ReadCursorImage((float)x / monitor.Width, (float)y / monitor.Height, sameScreen);
        }
    }

    /// <summary>The position with the pointer's shape through XFixes; the position alone without it.</summary>
    private CursorState ReadCursorImage(float x, float y, bool visible)
    {
        nint image;
        try { image = X11Native.XFixesGetCursorImage(_display); }
        catch (DllNotFoundException) { image = 0; }
        if (image == 0)
        {
            return new CursorState(x, y, visible, 0, null, 0, 0, 0, 0);
        }
        try
        {
            // XFixesCursorImage: x, y (short), width, height, xhot, yhot (ushort), cursor_serial
            // (unsigned long), pixels (unsigned long *, one premultiplied ARGB pixel each).
            int width = (ushort)Marshal.ReadInt16(image, 4), height = (ushort)Marshal.ReadInt16(image, 6);
            int serialAt = nint.Size == 8 ? 16 : 12;
            var pixels = Marshal.ReadIntPtr(image, serialAt + nint.Size);
            var bgra = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bgra.AsSpan(i * 4), (uint)Marshal.ReadIntPtr(pixels, i * nint.Size));
            }
            return new CursorState(x, y, visible, Marshal.ReadIntPtr(image, serialAt), bgra, width, height,
                (ushort)Marshal.ReadInt16(image, 8), (ushort)Marshal.ReadInt16(image, 10));
        }
        finally
        {
            X11Native.XFree(image);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_display != 0)
            {
                X11Native.CloseDisplay(_display);
                _display = 0;
            }
        }
    }
}
