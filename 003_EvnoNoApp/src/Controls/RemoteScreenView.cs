using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using EvnoNo.Agent.Encoding;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Messages;
using SkiaSharp;
using System.Runtime.InteropServices;
using System.Threading;
using KeyModifiers = Avalonia.Input.KeyModifiers;
using MouseButton = EvnoNo.Protocol.Messages.MouseButton;

namespace EvnoNo.App.Controls;

/// <summary>
/// Presents a remote desktop and forwards the local pointer and keyboard back to it.
///
/// The decoder's surface is converted once per frame into a <see cref="WriteableBitmap"/>
/// that Avalonia draws either scaled to fit the view or at its original size.
/// </summary>
public sealed class RemoteScreenView : Decorator
{
    public static readonly StyledProperty<bool> ScaleToFitProperty =
        AvaloniaProperty.Register<RemoteScreenView, bool>(nameof(ScaleToFit), true);

    public static readonly StyledProperty<bool> ShowRemoteCursorProperty =
        AvaloniaProperty.Register<RemoteScreenView, bool>(nameof(ShowRemoteCursor), true);

    public static readonly StyledProperty<ViewerSession?> SessionProperty =
        AvaloniaProperty.Register<RemoteScreenView, ViewerSession?>(nameof(Session));

    private FrameDecoder? _standaloneDecoder;

    private readonly Image _picture;
    private readonly Image _pointer;
    private readonly Panel _surface;
    private ViewerSession? _session;
    private WriteableBitmap? _frame;
    private PixelSize _frameSize;
    private WriteableBitmap? _cursor;
    private byte[]? _cursorPixels;
    private KeyModifiers _lastModifiers;
    private int _refreshPending;
    private Rect _contentRect;
    // Guards _frame and _frameSize, which the decoder thread fills and the UI thread shows,
    // replaces and disposes.
    private readonly Lock _frameGate = new();
    // Buttons whose press was sent, so a release off the picture still lets them go.
    private readonly HashSet<MouseButton> _held = [];

    public RemoteScreenView()
    {
        _picture = new Image { Stretch = Stretch.Uniform };
        _pointer = new Image
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false,
        };
        _surface = new Panel();

        Focusable = true;
        ClipToBounds = true;
        RenderOptions.SetBitmapInterpolationMode(_picture, BitmapInterpolationMode.MediumQuality);

        _surface.Background = Brushes.Black;
        _surface.Children.Add(_picture);
        _surface.Children.Add(_pointer);

        Child = _surface;
    }

    public IBrush? Background
    {
        get => _surface.Background;
        set => _surface.Background = value;
    }

    public bool ScaleToFit
    {
        get => GetValue(ScaleToFitProperty);
        set => SetValue(ScaleToFitProperty, value);
    }

    public bool ShowRemoteCursor
    {
        get => GetValue(ShowRemoteCursorProperty);
        set => SetValue(ShowRemoteCursorProperty, value);
    }

    /// <summary>
    /// The decoder to display. Set to null to blank the view without tearing it down.
    /// </summary>
    public FrameDecoder? Decoder
    {
        get => _session?.Decoder ?? _standaloneDecoder;
        set
        {
            if (_standaloneDecoder is not null)
            {
                _standaloneDecoder.FrameUpdated -= OnFrameArrived;
            }

            _standaloneDecoder = value;

            if (value is not null)
            {
                value.FrameUpdated += OnFrameArrived;
            }

            UpdatePicture();
        }
    }

    public ViewerSession? Session
    {
        get => GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    // ---- Decoder-driven presentation ---------------------------------------------

    private void OnSessionChanged(ViewerSession? previous, ViewerSession? current)
    {
        using var frameScope = _frameGate.EnterScope();
        if (previous is not null)
        {
            previous.FrameArrived -= OnFrameArrived;
            previous.CursorMoved -= OnCursorMoved;
        }

        _session = current;

        if (current is null)
        {
            _picture.Source = null;
            _frame?.Dispose();
            _frame = null;
            _frameSize = default;
            _pointer.Source = null;
            _cursor?.Dispose();
            _cursor = null;
            _cursorPixels = null;
        }
        else
        {
            current.FrameArrived += OnFrameArrived;
            current.CursorMoved += OnCursorMoved;
        }

        UpdatePicture();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SessionProperty)
        {
            OnSessionChanged(change.GetOldValue<ViewerSession?>(), change.GetNewValue<ViewerSession?>());
        }
        else if (change.Property == ScaleToFitProperty)
        {
            UpdatePicture();
        }
        else if (change.Property == ShowRemoteCursorProperty)
        {
            UpdateCursor();
        }
    }

    // Decoder thread. Only one frame is converted at a time; any that arrive before it
    // has been handed to the UI thread are dropped.
    private void OnFrameArrived()
    {
        // Runs on the decoder's thread; reads Decoder here rather than on the UI thread so a
        // cleared decoder ends the work before any copy starts. The gate is held through the copy,
        // so a session cleared meanwhile waits for it rather than disposing the bitmap under it.
        using var frameScope = _frameGate.EnterScope();
        var decoder = Decoder;
        if (decoder is null || decoder.Width <= 0)
        {
            return;
        }

        // Only the caller that flips the flag from 0 to 1 converts a frame; every other arrival
        // returns at once. The flag is cleared either on failure below or once the UI thread has
        // taken the bitmap, so exactly one conversion is in flight.
        if (Interlocked.Exchange(ref _refreshPending, 1) == 1)
        {
            return;
        }

        var target = PrepareFrame(decoder.Width, decoder.Height);
        if (target is null || !CopyFrame(decoder, target))
        {
            // Failure must clear the flag, or no later frame could ever be converted.
            Interlocked.Exchange(ref _refreshPending, 0);
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            using var presentScope = _frameGate.EnterScope();
            // Cleared before Present so a frame arriving during presentation is converted rather
            // than dropped.
            Interlocked.Exchange(ref _refreshPending, 0);
            // A session detached meanwhile has disposed this bitmap; there is nothing to show.
            if (!ReferenceEquals(target, _frame))
            {
                return;
            }

            Present(target);
        }, DispatcherPriority.Render);
    }

    private void Present(WriteableBitmap bitmap)
    {
        _contentRect = ComputeContentRect(bitmap.PixelSize.Width, bitmap.PixelSize.Height);
        _picture.Stretch = ScaleToFit ? Stretch.Uniform : Stretch.None;
        var shown = _picture.Source;
        _picture.Source = bitmap;
        // A bitmap replaced after a desktop size change is shown no longer, and copies only reach
        // _frame, so it is let go here.
        if (shown is WriteableBitmap previous && !ReferenceEquals(previous, bitmap))
        {
            previous.Dispose();
        }
        _picture.InvalidateMeasure();
        _picture.InvalidateVisual();
        UpdateCursor();
    }

    private WriteableBitmap? PrepareFrame(int width, int height)
    {
        if (width < 1 || height < 1)
        {
            return null;
        }

        // The same bitmap is reused while the desktop size is unchanged; a new one is made only
        // when either dimension differs, so after a resolution change _frame points at a fresh
        // bitmap.
        if (_frame is not null && _frameSize.Width == width && _frameSize.Height == height)
        {
            return _frame;
        }

        _frameSize = new PixelSize(width, height);
        _frame = NewBitmap(_frameSize);
        return _frame;
    }

    private static WriteableBitmap NewBitmap(PixelSize size) =>
        new(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);

    // A cursor movement only repositions the overlay; the frame itself is not repainted.
    private void OnCursorMoved(RemoteCursor cursor) =>
        Dispatcher.UIThread.Post(UpdateCursor, DispatcherPriority.Render);

    private void UpdatePicture()
    {
        using var frameScope = _frameGate.EnterScope();
        var decoder = Decoder;
        if (decoder is null || decoder.Width <= 0)
        {
            _picture.Source = null;
            return;
        }

        var target = PrepareFrame(decoder.Width, decoder.Height);

        // A surface that has not produced a frame yet yields no copy, which the next
        // FrameUpdated will fill in.
        if (target is null || !CopyFrame(decoder, target))
        {
            return;
        }

        Present(target);
    }

    private void UpdateCursor()
    {
        if (!ShowRemoteCursor ||
            Decoder is not { Width: > 0 } decoder ||
            _session?.Cursor is not { IsVisible: true } cursor ||
            cursor.Bgra is not { Length: > 0 } ||
            cursor.Width <= 0 ||
            cursor.Height <= 0)
        {
            _pointer.IsVisible = false;
            return;
        }

        // The decoder hands every cursor message its own array, so identity doubles as a
        // "shape has changed" signal.
        if (!ReferenceEquals(_cursorPixels, cursor.Bgra) || _cursor is null ||
            _cursor.PixelSize.Width != cursor.Width)
        {
            _cursor?.Dispose();
            _cursor = new WriteableBitmap(new PixelSize(cursor.Width, cursor.Height),
                new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            _cursorPixels = cursor.Bgra;

            using (var buffer = _cursor.Lock())
            {
                unsafe
                {
                    // The locked buffer's row pitch may exceed Width * 4, so each cursor row is
                    // written at y * RowBytes rather than packed.
                    var rows = new Span<byte>((void*)buffer.Address, buffer.RowBytes * buffer.Size.Height);
                    int rowBytes = cursor.Width * 4;
                    // Rows are limited to what the supplied array actually holds; with Width 32
                    // (128 bytes per row) and a 2048-byte array, at most 16 rows are copied even
                    // if Height says 32.
                    int height = Math.Min(cursor.Height, cursor.Bgra.Length / Math.Max(rowBytes, 1));
                    for (int y = 0; y < height; y++)
                    {
                        cursor.Bgra.AsSpan(y * rowBytes, Math.Min(rowBytes, buffer.RowBytes))
                            .CopyTo(rows.Slice(y * buffer.RowBytes));
                    }
                }
            }

            _pointer.Source = _cursor;
        }

        // The cursor lives in desktop pixels, which only line up with the displayed
        // surface when they coincide, so scale it with the picture.
        double scale = _contentRect.Width / Math.Max(decoder.Width, 1);
        double vscale = _contentRect.Height / Math.Max(decoder.Height, 1);
        _pointer.Width = cursor.Width * scale;
        _pointer.Height = cursor.Height * vscale;
        // cursor.X and cursor.Y are fractions of the desktop, so they are turned into desktop
        // pixels, moved back by the hotspot, then scaled. With a 1920-wide desktop shown 960 wide,
        // X = 0.5 and hotspot 4 give 0.5 * 1920 - 4 = 956, times 0.5 = 478 past the content's left
        // edge.
        _pointer.Margin = new Thickness(
            _contentRect.X + (cursor.X * decoder.Width - cursor.HotspotX) * scale,
            _contentRect.Y + (cursor.Y * decoder.Height - cursor.HotspotY) * vscale, 0, 0);
        _pointer.IsVisible = true;
    }

    private static unsafe bool CopyFrame(FrameDecoder decoder, WriteableBitmap frame)
    {
        using var buffer = frame.Lock();
        // The surface is only touched inside Read; a null surface reports no copy so callers leave
        // the picture untouched.
        return decoder.Read(surface => surface is not null && Copy(surface, buffer));
    }

    // Row by row, because the two buffers do not share a row pitch.
    private static unsafe bool Copy(SKBitmap surface, ILockedFramebuffer buffer)
    {
        var source = surface.GetPixelSpan();
        int sourceRow = surface.RowBytes;
        // Only the narrower of the two pitches is copied per row, so neither a wider source nor a
        // wider target row overruns the other buffer.
        int copyWidth = Math.Min(sourceRow, buffer.RowBytes);
        // If the desktop has grown since the bitmap was made, only the rows both sides have are
        // copied.
        int rows = Math.Min(surface.Height, buffer.Size.Height);
        var destination = new Span<byte>((void*)buffer.Address, buffer.RowBytes * buffer.Size.Height);

        for (int row = 0; row < rows; row++)
        {
            source.Slice(row * sourceRow, copyWidth)
                .CopyTo(destination.Slice(row * buffer.RowBytes, copyWidth));
        }

        return true;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var arranged = base.ArrangeOverride(finalSize);

        if (Decoder is { Width: > 0 } decoder)
        {
            // The content rect depends on the control's bounds, so it is recomputed on every
            // arrange; pointer mapping and cursor placement both read it.
            _contentRect = ComputeContentRect(decoder.Width, decoder.Height);
            UpdateCursor();
        }

        return arranged;
    }

    private Rect ComputeContentRect(int sourceWidth, int sourceHeight)
    {
        var bounds = Bounds.Size;

        if (!ScaleToFit)
        {
            // At original size the picture is drawn centred, so a desktop larger than the view
            // starts at a negative offset with its middle showing.
            double originalX = (bounds.Width - sourceWidth) / 2d;
            double originalY = (bounds.Height - sourceHeight) / 2d;
            return new Rect(originalX, originalY, sourceWidth, sourceHeight);
        }

        // The smaller ratio keeps the whole desktop visible. A 1920x1080 desktop in a 960x720 view
        // gives min(0.5, 0.667) = 0.5, a 960x540 picture with 90-pixel bars above and below.
        double scale = Math.Min(bounds.Width / sourceWidth, bounds.Height / sourceHeight);
        double width = sourceWidth * scale;
        double height = sourceHeight * scale;
        return new Rect((bounds.Width - width) / 2d, (bounds.Height - height) / 2d, width, height);
    }

    // ---- Pointer and keyboard ----------------------------------------------------

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // Moves are sent only while a session exists and the pointer is over the picture; they are
        // never marked handled.
        if (TryNormalise(e.GetPosition(this), out float x, out float y) && _session is { } session)
        {
            var input = InputEvent.Move(x, y);
            session.SendInput(ref input);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Takes focus so the key and text handlers below receive input after a click.
        Focus();

        if (!TryNormalise(e.GetPosition(this), out float x, out float y))
        {
            return;
        }

        // Resolved from the buttons currently held; with several held, the first in left, right,
        // middle, X1, X2 order wins.
        MouseButton? button = ResolveButton(e.GetCurrentPoint(this).Properties);
        if (button is null)
        {
            return;
        }

        if (_session is { } session)
        {
            var input = InputEvent.MouseDown(button.Value, x, y);
            session.SendInput(ref input);
            _held.Add(button.Value);
        }
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // A release off the picture still ends a press sent from it, at the picture's nearest edge,
        // so the remote button does not stay down.
        var point = e.GetPosition(this);
        bool inside = TryNormalise(point, out float x, out float y);
        if (!inside && !TryNormalise(new Point(Math.Clamp(point.X, _contentRect.Left, _contentRect.Right),
                Math.Clamp(point.Y, _contentRect.Top, _contentRect.Bottom)), out x, out y))
        {
            return;
        }

        // The release event no longer reports the button as held, so the button that started the
        // press is used instead.
        MouseButton? button = e.InitialPressMouseButton switch
        {
            Avalonia.Input.MouseButton.Left => MouseButton.Left,
            Avalonia.Input.MouseButton.Right => MouseButton.Right,
            Avalonia.Input.MouseButton.Middle => MouseButton.Middle,
            Avalonia.Input.MouseButton.XButton1 => MouseButton.XButton1,
            Avalonia.Input.MouseButton.XButton2 => MouseButton.XButton2,
            _ => null,
        };

        if (button is null || (!_held.Remove(button.Value) && !inside))
        {
            return;
        }

        if (_session is { } session)
        {
            var input = InputEvent.MouseUp(button.Value, x, y);
            session.SendInput(ref input);
        }
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        if (!TryNormalise(e.GetPosition(this), out float x, out float y))
        {
            return;
        }

        // Avalonia reports in multiples of one notch; Windows wheel data is in units of
        // 120 per notch, vertical positive away from the user.
        short vertical = (short)Math.Clamp(e.Delta.Y * 120d, short.MinValue, short.MaxValue);
        short horizontal = (short)Math.Clamp(e.Delta.X * 120d, short.MinValue, short.MaxValue);

        if (_session is { } session)
        {
            var input = InputEvent.Wheel(horizontal, vertical, x, y);
            session.SendInput(ref input);
        }
        e.Handled = true;
    }

    private static MouseButton? ResolveButton(PointerPointProperties properties)
    {
        if (properties.IsLeftButtonPressed)
        {
            return MouseButton.Left;
        }
        if (properties.IsRightButtonPressed)
        {
            return MouseButton.Right;
        }
        if (properties.IsMiddleButtonPressed)
        {
            return MouseButton.Middle;
        }
        if (properties.IsXButton1Pressed)
        {
            return MouseButton.XButton1;
        }
        if (properties.IsXButton2Pressed)
        {
            return MouseButton.XButton2;
        }
        return null;
    }

    private bool TryNormalise(Point point, out float x, out float y)
    {
        x = 0;
        y = 0;

        // Before the first frame or layout the rect is empty, and dividing by it would give
        // infinities.
        if (_contentRect.Width <= 0 || _contentRect.Height <= 0)
        {
            return false;
        }

        // Result runs from 0 to 1 across the shown picture, independent of the desktop's pixel
        // size.
        double u = (point.X - _contentRect.X) / _contentRect.Width;
        double v = (point.Y - _contentRect.Y) / _contentRect.Height;

        // Ignore the letterbox rather than clamping, so a press in the black bar cannot
        // land on a pixel that was never on screen.
        if (u < 0 || u > 1 || v < 0 || v > 1)
        {
            return false;
        }

        x = (float)u;
        y = (float)v;
        return true;
    }

    // ---- Keyboard ----------------------------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Remembered for OnTextInput, which carries no modifier state of its own.
        _lastModifiers = e.KeyModifiers;

        if (KeyMap.ToVirtualKey(e.Key) is not { } key)
        {
            return;
        }

        if (_session is { } session)
        {
            // The key is sent even with no modifiers held; unmapped keys are left unhandled so
            // Avalonia can still act on them.
            var input = InputEvent.Key((uint)key, down: true, KeyMap.ToModifiers(e.KeyModifiers));
            session.SendInput(ref input);
        }
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        _lastModifiers = e.KeyModifiers;

        if (KeyMap.ToVirtualKey(e.Key) is not { } key)
        {
            return;
        }

        if (_session is { } session)
        {
            var input = InputEvent.Key((uint)key, down: false, KeyMap.ToModifiers(e.KeyModifiers));
            session.SendInput(ref input);
        }
        e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);

        if (string.IsNullOrEmpty(e.Text) ||
            _lastModifiers.HasFlag(KeyModifiers.Control) ||
            _lastModifiers.HasFlag(KeyModifiers.Alt))
        {
            // Combinations are already covered by KeyDown; emitting the character too
            // would type "c" on top of the copy that was just issued.
            return;
        }

        // Text is sent only when it contains a character outside ASCII and no control characters,
        // such as an accented letter from a dead key or an input method.
        if (e.Text.Any(char.IsControl) || e.Text.All(c => c < 128))
        {
            // Control characters belong to the keys, and plain ASCII is exactly what the
            // scan codes already produced.
            return;
        }

        if (_session is { } session)
        {
            var input = InputEvent.TypeText(e.Text);
            session.SendInput(ref input);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Releases every modifier on the remote side, for when focus leaves the view and the
    /// matching key-ups will never be seen.
    /// </summary>
    public void ReleaseModifiers()
    {
        if (_session is null)
        {
            return;
        }

        // Both sides of each modifier are released, since which one was held is not recorded.
        VirtualKey[] modifiers =
        {
            VirtualKey.LeftControl, VirtualKey.RightControl,
            VirtualKey.LeftMenu, VirtualKey.RightMenu,
            VirtualKey.LeftShift, VirtualKey.RightShift,
            VirtualKey.LeftWindows, VirtualKey.RightWindows,
        };

        foreach (var key in modifiers)
        {
            // Key-ups are sent even for keys that were never pressed, and the modifier set is
            // empty so the release itself carries no modifier.
            var input = InputEvent.Key((uint)key, down: false, default);
            _session.SendInput(ref input);
        }
    }
}
