using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Capture.X11;

/// <summary>
/// Plays the viewer's pointer, keys and text into an X display through the XTest extension.
/// </summary>
/// <remarks>
/// Key codes arrive as Windows virtual-key codes, which is what the viewer sends whatever it runs
/// on; they are turned into X keysyms and then into the display's own keycodes. A keysym the
/// keyboard map does not have (an accented letter on a US map, a media key) is bound to one of
/// the keycodes the map leaves empty, the way xdotool does it.
/// </remarks>
public sealed unsafe class X11InputInjector : IInputInjector
{
    // X pointer buttons: 1-3 left/middle/right, 4-7 wheel up/down/left/right, 8-9 back/forward.
    private const uint WheelUp = 4;
    private const uint WheelDown = 5;
    private const uint WheelLeft = 6;
    private const uint WheelRight = 7;

    // One wheel notch, in the Windows units the viewer sends.
    private const int WheelNotch = 120;

    private const nuint ShiftL = 0xffe1;

    private readonly Lock _gate = new();
    private nint _display;
    private readonly Queue<byte> _spareKeycodes = new();
    private readonly Dictionary<nuint, byte> _boundKeysyms = new();
    private int _wheelX;
    private int _wheelY;

    /// <summary>Opens the display in $DISPLAY.</summary>
    public X11InputInjector()
    {
        _display = X11Native.OpenDisplay(Environment.GetEnvironmentVariable("DISPLAY"));
        if (_display == 0)
        {
            return;
        }

        // Without XTest nothing can be injected; that is the same as no display.
        if (X11Native.XTestQueryExtension(_display, out _, out _, out _, out _) == 0)
        {
            X11Native.CloseDisplay(_display);
            _display = 0;
            return;
        }

        FindSpareKeycodes();
    }

    /// <summary>
    /// Injects one event. Pointer positions are fractions (0-1) of <paramref name="monitor"/>,
    /// the screen being shown to the viewer.
    /// </summary>
    public void Inject(in InputEvent input, MonitorDescriptor monitor)
    {
        lock (_gate)
        {
            if (_display == 0)
            {
                return;
            }

            switch (input.Type)
            {
                case InputEventType.MouseMove:
                    MovePointer(input.X, input.Y, monitor);
                    break;
                case InputEventType.MouseButton:
                    MovePointer(input.X, input.Y, monitor);
                    if (ToXButton(input.Button) is { } button)
                    {
                        X11Native.XTestFakeButtonEvent(_display, button, input.IsPressed ? 1 : 0, 0);
                    }
                    break;
                case InputEventType.MouseWheel:
                    MovePointer(input.X, input.Y, monitor);
                    // Deltas below a notch (precise touchpads) are added up until they make one.
                    _wheelY += input.WheelDeltaY;
                    _wheelX += input.WheelDeltaX;
                    Scroll(ref _wheelY, WheelUp, WheelDown);
                    Scroll(ref _wheelX, WheelRight, WheelLeft);
                    break;
                case InputEventType.Key:
                    if (KeysymFor(input.KeyCode) is { } keysym && KeycodeFor(keysym) is { } keycode)
                    {
                        X11Native.XTestFakeKeyEvent(_display, keycode, input.IsPressed ? 1 : 0, 0);
                    }
                    break;
                case InputEventType.Text:
                    TypeText(input.Text ?? string.Empty);
                    break;
            }

            X11Native.XSync(_display, 0);
        }
    }

    private void MovePointer(float x, float y, MonitorDescriptor monitor)
    {
        // 1.0 is the far edge of the picture, which is the last pixel, not one past it.
        int px = Math.Clamp((int)(x * monitor.Width), 0, monitor.Width - 1);
        int py = Math.Clamp((int)(y * monitor.Height), 0, monitor.Height - 1);
        // XTest does not always take the pointer over to another screen; a warp does.
        var root = X11Native.XRootWindow(_display, monitor.Index);
        if (X11Native.XQueryPointer(_display, root, out _, out _, out _, out _, out _, out _, out _) == 0)
        {
            X11Native.XWarpPointer(_display, 0, root, 0, 0, 0, 0, px, py);
        }
        X11Native.XTestFakeMotionEvent(_display, monitor.Index, px, py, 0);
    }

    private void Scroll(ref int delta, uint positive, uint negative)
    {
        while (Math.Abs(delta) >= WheelNotch)
        {
            uint button = delta > 0 ? positive : negative;
            X11Native.XTestFakeButtonEvent(_display, button, 1, 0);
            X11Native.XTestFakeButtonEvent(_display, button, 0, 0);
            delta -= Math.Sign(delta) * WheelNotch;
        }
    }

    private static uint? ToXButton(MouseButton button) => button switch
    {
        MouseButton.Left => 1,
        MouseButton.Middle => 2,
        MouseButton.Right => 3,
        MouseButton.XButton1 => 8,
        MouseButton.XButton2 => 9,
        _ => null,
    };

    private void TypeText(string text)
    {
        foreach (var rune in text.EnumerateRunes())
        {
            // Latin-1 keysyms are the code points themselves; the rest of Unicode is 0x1000000 +
            // the code point.
            nuint keysym = rune.Value switch
            {
                '\n' or '\r' => 0xff0d,
                '\t' => 0xff09,
                < 0x20 => 0,
                < 0x100 => (nuint)rune.Value,
                _ => (nuint)(0x1000000 + rune.Value),
            };
            if (keysym == 0 || KeycodeFor(keysym) is not { } keycode)
            {
                continue;
            }

            // A keysym on the second level of its key needs Shift held for it; one further up
            // (behind AltGr) gets a key of its own.
            bool plain = X11Native.XkbKeycodeToKeysym(_display, keycode, 0, 0) == keysym;
            bool shifted = !plain && X11Native.XkbKeycodeToKeysym(_display, keycode, 0, 1) == keysym;
            if (!plain && !shifted && Bind(keysym) is { } own)
            {
                keycode = own;
            }
            byte shift = shifted ? X11Native.XKeysymToKeycode(_display, ShiftL) : (byte)0;
            if (shift != 0)
            {
                X11Native.XTestFakeKeyEvent(_display, shift, 1, 0);
            }
            X11Native.XTestFakeKeyEvent(_display, keycode, 1, 0);
            X11Native.XTestFakeKeyEvent(_display, keycode, 0, 0);
            if (shift != 0)
            {
                X11Native.XTestFakeKeyEvent(_display, shift, 0, 0);
            }
        }
    }

    private byte? KeycodeFor(nuint keysym)
    {
        byte keycode = X11Native.XKeysymToKeycode(_display, keysym);
        return keycode != 0 ? keycode : Bind(keysym);
    }

    private byte? Bind(nuint keysym)
    {
        if (_boundKeysyms.TryGetValue(keysym, out byte keycode))
        {
            return keycode;
        }
        if (_spareKeycodes.Count == 0)
        {
            return null;
        }

        // The spare keycodes are used in turn, so a binding is only taken back for another keysym
        // once all the others have been used, long after its key event went out.
        keycode = _spareKeycodes.Dequeue();
        _spareKeycodes.Enqueue(keycode);
        foreach (var bound in _boundKeysyms.Where(pair => pair.Value == keycode).ToList())
        {
            _boundKeysyms.Remove(bound.Key);
        }

        nuint* keysyms = stackalloc nuint[] { keysym, keysym };
        X11Native.XChangeKeyboardMapping(_display, keycode, 2, keysyms, 1);
        X11Native.XSync(_display, 0);
        _boundKeysyms[keysym] = keycode;
        return keycode;
    }

    private void FindSpareKeycodes()
    {
        X11Native.XDisplayKeycodes(_display, out int min, out int max);
        var map = X11Native.XGetKeyboardMapping(_display, (byte)min, max - min + 1, out int perKeycode);
        if (map is null)
        {
            return;
        }

        for (int keycode = max; keycode >= min; keycode--)
        {
            var keysyms = new ReadOnlySpan<nuint>(map + (keycode - min) * perKeycode, perKeycode);
            if (!keysyms.ContainsAnyExcept((nuint)0))
            {
                _spareKeycodes.Enqueue((byte)keycode);
            }
        }
        X11Native.XFree((nint)map);
    }

    /// <summary>The X keysym of a Windows virtual-key code, as a US keyboard has it.</summary>
    private static nuint? KeysymFor(uint vk) => vk switch
    {
        0x08 => 0xff08, // Back -> BackSpace
        0x09 => 0xff09, // Tab
        0x0C => 0xff0b, // Clear
        0x0D => 0xff0d, // Return
        0x10 => 0xffe1, // Shift -> Shift_L
        0x11 => 0xffe3, // Control -> Control_L
        0x12 => 0xffe9, // Menu -> Alt_L
        0x13 => 0xff13, // Pause
        0x14 => 0xffe5, // Capital -> Caps_Lock
        0x1B => 0xff1b, // Escape
        0x20 => 0x0020, // Space
        0x21 => 0xff55, // Prior -> Page_Up
        0x22 => 0xff56, // Next -> Page_Down
        0x23 => 0xff57, // End
        0x24 => 0xff50, // Home
        0x25 => 0xff51, // Left
        0x26 => 0xff52, // Up
        0x27 => 0xff53, // Right
        0x28 => 0xff54, // Down
        0x2C => 0xff61, // Snapshot -> Print
        0x2D => 0xff63, // Insert
        0x2E => 0xffff, // Delete
        >= 0x30 and <= 0x39 => vk, // 0-9
        >= 0x41 and <= 0x5A => vk + 0x20, // A-Z -> a-z; Shift comes as its own key
        0x5B => 0xffeb, // LeftWindows -> Super_L
        0x5C => 0xffec, // RightWindows -> Super_R
        0x5D => 0xff67, // Apps -> Menu
        >= 0x60 and <= 0x69 => 0xffb0 + (vk - 0x60), // NumPad0-9 -> KP_0-9
        0x6A => 0xffaa, // Multiply -> KP_Multiply
        0x6B => 0xffab, // Add -> KP_Add
        0x6C => 0xffac, // Separator -> KP_Separator
        0x6D => 0xffad, // Subtract -> KP_Subtract
        0x6E => 0xffae, // Decimal -> KP_Decimal
        0x6F => 0xffaf, // Divide -> KP_Divide
        >= 0x70 and <= 0x87 => 0xffbe + (vk - 0x70), // F1-F24
        0x90 => 0xff7f, // NumLock -> Num_Lock
        0x91 => 0xff14, // Scroll -> Scroll_Lock
        0xA0 => 0xffe1, // LeftShift -> Shift_L
        0xA1 => 0xffe2, // RightShift -> Shift_R
        0xA2 => 0xffe3, // LeftControl -> Control_L
        0xA3 => 0xffe4, // RightControl -> Control_R
        0xA4 => 0xffe9, // LeftMenu -> Alt_L
        0xA5 => 0xffea, // RightMenu -> Alt_R
        0xAD => 0x1008ff12, // VolumeMute -> XF86AudioMute
        0xAE => 0x1008ff11, // VolumeDown -> XF86AudioLowerVolume
        0xAF => 0x1008ff13, // VolumeUp -> XF86AudioRaiseVolume
        0xB0 => 0x1008ff17, // MediaNextTrack -> XF86AudioNext
        0xB1 => 0x1008ff16, // MediaPreviousTrack -> XF86AudioPrev
        0xB2 => 0x1008ff15, // MediaStop -> XF86AudioStop
        0xB3 => 0x1008ff14, // MediaPlayPause -> XF86AudioPlay
        0xBA => 0x003b, // Oem1 -> semicolon
        0xBB => 0x003d, // OemPlus -> equal
        0xBC => 0x002c, // OemComma -> comma
        0xBD => 0x002d, // OemMinus -> minus
        0xBE => 0x002e, // OemPeriod -> period
        0xBF => 0x002f, // Oem2 -> slash
        0xC0 => 0x0060, // Oem3 -> grave
        0xDB => 0x005b, // Oem4 -> bracketleft
        0xDC => 0x005c, // Oem5 -> backslash
        0xDD => 0x005d, // Oem6 -> bracketright
        0xDE => 0x0027, // Oem7 -> apostrophe
        0xE2 => 0x003c, // Oem102 -> less
        _ => null,
    };

    /// <summary>X has no secure attention sequence to send.</summary>
    public bool TrySendSecureAttention() => false;

    /// <summary>
    /// Not possible here: X cannot tell the local keyboard and mouse from the ones XTest drives.
    /// </summary>
    public bool TryBlockLocalInput(bool block) => false;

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
