using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using EvnoNo.Agent.Helper;
using EvnoNo.Protocol.Messages;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace EvnoNo.Agent.Capture.Windows;

/// <summary>
/// The Windows desktop through DXGI desktop duplication: one monitor at a time, copied from the GPU
/// into a BGRA buffer of our own. While the lock screen or a consent prompt has the input, the
/// desktop cannot be duplicated and this reports itself blocked (<see cref="DesktopBlock"/>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DesktopDuplicationCapture : IScreenCapture
{
    private const uint FrameTimeoutMs = 10;
    private const int BlockCheckMs = 500;
    private const uint DesktopReadObjects = 0x0001;
    private const int CursorShowing = 0x1;
    private static readonly Result AccessDenied = unchecked((int)0x80070005);

    private readonly List<(IDXGIAdapter1 Adapter, IDXGIOutput1 Output)> _outputs = [];
    private MonitorDescriptor[] _monitors = [];
    private int _active;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _staging;
    private byte[] _pixels = [];
    private int _width, _height;
    private bool _hasFrame;
    private DesktopBlock _block;
    private long _nextBlockCheck;
    private nint _cursorHandle;
    private long _shapeId;
    private (byte[]? Bgra, int Width, int Height, int HotspotX, int HotspotY) _shape;

    public DesktopDuplicationCapture()
    {
        RefreshMonitors();
        if (_monitors.Length == 0)
            throw new InvalidOperationException("No monitor is attached to the desktop.");
    }

    public IReadOnlyList<MonitorDescriptor> Monitors => _monitors;

    public int ActiveMonitor
    {
        get => _active;
        set
        {
            var index = Math.Clamp(value, 0, Math.Max(_monitors.Length - 1, 0));
            if (index == _active) return;
            _active = index;
            Close();
        }
    }

    public string BackendName => "DXGI desktop duplication";

    public bool IsBlocked => _block != DesktopBlock.None;

    public string? BlockedReason => _block switch
    {
        DesktopBlock.Locked => "The remote machine is locked.",
        DesktopBlock.SecureDesktop => "Windows is showing a permission prompt on the remote machine.",
        _ => null,
    };

    public bool TryCapture(out CapturedFrame frame)
    {
        UpdateBlock();
        if (_block != DesktopBlock.None || _outputs.Count == 0)
        {
            Close();
            frame = default;
            return false;
        }

        try
        {
            if (_duplication is null) Open();
            var result = _duplication!.AcquireNextFrame(FrameTimeoutMs, out var info, out var resource);
            if (result == Vortice.DXGI.ResultCode.WaitTimeout)
                return Stale(out frame);
            if (result == Vortice.DXGI.ResultCode.AccessLost)
            {
                // A mode change or a desktop switch: the next call duplicates the output anew.
                Close();
                return Stale(out frame);
            }
            result.CheckError();
            try
            {
                // Only the pointer moved: nothing to copy.
                if (info.LastPresentTime == 0 && _hasFrame)
                    return Stale(out frame);
                using var texture = resource.QueryInterface<ID3D11Texture2D>();
                var description = texture.Description;
                EnsureStaging((int)description.Width, (int)description.Height, description.Format);
                _context!.CopyResource(_staging!, texture);
            }
            finally
            {
                resource.Dispose();
                _duplication.ReleaseFrame();
            }
            CopyOut();
            _hasFrame = true;
            frame = Frame();
            return true;
        }
        catch (SharpGenException ex)
        {
            Close();
            // Duplication is refused outright while the secure desktop has the input.
            if (ex.ResultCode == AccessDenied)
                _block = DesktopBlock.SecureDesktop;
            frame = default;
            return false;
        }
    }

    public bool TryRepeatLast(out CapturedFrame frame)
    {
        if (!_hasFrame)
        {
            frame = default;
            return false;
        }
        frame = Frame();
        return true;
    }

    public void RefreshMonitors()
    {
        Close();
        foreach (var (adapter, output) in _outputs)
        {
            output.Dispose();
            adapter.Dispose();
        }
        _outputs.Clear();

        var monitors = new List<MonitorDescriptor>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            var kept = false;
            for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
            {
                var description = output.Description;
                if (!description.AttachedToDesktop)
                {
                    output.Dispose();
                    continue;
                }
                var rect = description.DesktopCoordinates;
                monitors.Add(new MonitorDescriptor
                {
                    Index = monitors.Count,
                    Name = description.DeviceName,
                    X = rect.Left,
                    Y = rect.Top,
                    Width = rect.Right - rect.Left,
                    Height = rect.Bottom - rect.Top,
                    IsPrimary = rect.Left == 0 && rect.Top == 0,
                });
                _outputs.Add((adapter, output.QueryInterface<IDXGIOutput1>()));
                output.Dispose();
                kept = true;
            }
            if (!kept) adapter.Dispose();
        }
        _monitors = monitors.ToArray();
        _active = Math.Clamp(_active, 0, Math.Max(_monitors.Length - 1, 0));
    }

    public CursorState? GetCursor()
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || _monitors.Length == 0)
            return null;
        if (info.Cursor != _cursorHandle)
        {
            _cursorHandle = info.Cursor;
            _shape = ReadShape(info.Cursor);
            _shapeId++;
        }
        var monitor = _monitors[_active];
        return new CursorState(
            (info.X - monitor.X) / (float)Math.Max(monitor.Width, 1),
            (info.Y - monitor.Y) / (float)Math.Max(monitor.Height, 1),
            (info.Flags & CursorShowing) != 0,
            _shapeId, _shape.Bgra, _shape.Width, _shape.Height, _shape.HotspotX, _shape.HotspotY);
    }

    public void Dispose()
    {
        Close();
        foreach (var (adapter, output) in _outputs)
        {
            output.Dispose();
            adapter.Dispose();
        }
        _outputs.Clear();
    }

    /// <summary>
    /// Which desktop has the input. An ordinary process cannot open the sign-in desktop at all, so a
    /// refusal means the lock screen (its LogonUI is running) or a consent prompt.
    /// </summary>
    public static DesktopBlock DetectBlock()
    {
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        string? name = null;
        if (desktop != 0)
        {
            name = HelperNative.DesktopName(desktop);
            CloseDesktop(desktop);
        }
        if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
            return DesktopBlock.None;
        var logon = Process.GetProcessesByName("LogonUI");
        foreach (var process in logon) process.Dispose();
        return logon.Length > 0 ? DesktopBlock.Locked : DesktopBlock.SecureDesktop;
    }

    private void UpdateBlock()
    {
        // Checked twice a second rather than on every frame; a switch also shows up as lost access.
        if (Environment.TickCount64 < _nextBlockCheck) return;
        _nextBlockCheck = Environment.TickCount64 + BlockCheckMs;
        _block = DetectBlock();
    }

    private void Open()
    {
        var (adapter, output) = _outputs[_active];
        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0],
            out _device, out _context).CheckError();
        _duplication = output.DuplicateOutput(_device);
    }

    private void EnsureStaging(int width, int height, Format format)
    {
        if (_staging is not null && width == _width && height == _height) return;
        _staging?.Dispose();
        _staging = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        });
        _width = width;
        _height = height;
        _pixels = new byte[width * height * 4];
    }

    private unsafe void CopyOut()
    {
        var mapped = _context!.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            var row = _width * 4;
            for (var y = 0; y < _height; y++)
            {
                new ReadOnlySpan<byte>((byte*)mapped.DataPointer + (long)y * mapped.RowPitch, row)
                    .CopyTo(_pixels.AsSpan(y * row, row));
            }
        }
        finally
        {
            _context.Unmap(_staging!, 0);
        }
    }

    private bool Stale(out CapturedFrame frame)
    {
        if (!_hasFrame)
        {
            frame = default;
            return false;
        }
        frame = Frame(hasContent: false);
        return true;
    }

    private CapturedFrame Frame(bool hasContent = true) => new()
    {
        Pixels = _pixels.AsSpan(0, _width * _height * 4),
        Width = _width,
        Height = _height,
        Stride = _width * 4,
        TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        HasContent = hasContent,
    };

    private void Close()
    {
        _duplication?.Dispose();
        _duplication = null;
        _staging?.Dispose();
        _staging = null;
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
        _hasFrame = false;
    }

    /// <summary>
    /// The pointer's picture as premultiplied BGRA. Monochrome pointers keep their mask as
    /// transparency; the inverting parts are drawn black.
    /// </summary>
    private static (byte[]?, int, int, int, int) ReadShape(nint cursor)
    {
        if (cursor == 0 || !GetIconInfo(cursor, out var icon))
            return (null, 0, 0, 0, 0);
        try
        {
            var bitmap = new BitmapHeader();
            if (GetObject(icon.Mask, Marshal.SizeOf<BitmapHeader>(), ref bitmap) == 0)
                return (null, 0, 0, 0, 0);
            int width = bitmap.Width, maskHeight = bitmap.Height;
            int height = icon.Color != 0 ? maskHeight : maskHeight / 2;
            var mask = ReadBits(icon.Mask, width, maskHeight);
            var pixels = icon.Color != 0 ? ReadBits(icon.Color, width, height) : new byte[width * height * 4];
            if (mask is null || pixels is null)
                return (null, 0, 0, 0, 0);

            var hasAlpha = false;
            for (var i = 3; i < pixels.Length && icon.Color != 0; i += 4)
                hasAlpha |= pixels[i] != 0;
            for (var i = 0; i < width * height; i++)
            {
                var p = i * 4;
                var and = mask[p] != 0;
                if (icon.Color == 0)
                {
                    var xor = mask[(width * height + i) * 4] != 0;
                    var value = (byte)(!and && xor ? 255 : 0);
                    pixels[p] = pixels[p + 1] = pixels[p + 2] = value;
                    pixels[p + 3] = (byte)(and && !xor ? 0 : 255);
                }
                else if (hasAlpha)
                {
                    var alpha = pixels[p + 3];
                    for (var c = 0; c < 3; c++)
                        pixels[p + c] = (byte)(pixels[p + c] * alpha / 255);
                }
                else if (and)
                {
                    pixels[p] = pixels[p + 1] = pixels[p + 2] = pixels[p + 3] = 0;
                }
                else
                {
                    pixels[p + 3] = 255;
                }
            }
            return (pixels, width, height, icon.HotspotX, icon.HotspotY);
        }
        finally
        {
            if (icon.Mask != 0) DeleteObject(icon.Mask);
            if (icon.Color != 0) DeleteObject(icon.Color);
        }
    }

    private static byte[]? ReadBits(nint bitmap, int width, int height)
    {
        var pixels = new byte[width * height * 4];
        var screen = GetDC(0);
        try
        {
            return HelperNative.ReadBitmap(screen, bitmap, width, height, pixels) ? pixels : null;
        }
        finally
        {
            ReleaseDC(0, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapHeader
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public short Planes;
        public short BitsPixel;
        public nint Bits;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint handle, int size, ref BitmapHeader bitmap);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);
}
