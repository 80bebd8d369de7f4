using Avalonia.Input;
using ProtocolModifiers = EvnoNo.Protocol.Messages.KeyModifiers;

namespace EvnoNo.App.Controls;

/// <summary>Windows virtual-key codes, the key codes that travel in <c>InputEvent.Key</c>.</summary>
public enum VirtualKey : uint
{
    Back = 0x08, Tab = 0x09, Clear = 0x0C, Enter = 0x0D, Pause = 0x13, CapsLock = 0x14, Escape = 0x1B,
    Space = 0x20, PageUp = 0x21, PageDown = 0x22, End = 0x23, Home = 0x24,
    Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28, PrintScreen = 0x2C, Insert = 0x2D, Delete = 0x2E,
    Number0 = 0x30, A = 0x41, LeftWindows = 0x5B, RightWindows = 0x5C, Application = 0x5D,
    NumberPad0 = 0x60, Multiply = 0x6A, Add = 0x6B, Subtract = 0x6D, Decimal = 0x6E, Divide = 0x6F,
    F1 = 0x70, NumberKeyLock = 0x90, Scroll = 0x91,
    LeftShift = 0xA0, RightShift = 0xA1, LeftControl = 0xA2, RightControl = 0xA3, LeftMenu = 0xA4, RightMenu = 0xA5,
    Oem1 = 0xBA, OemPlus = 0xBB, OemComma = 0xBC, OemMinus = 0xBD, OemPeriod = 0xBE, Oem2 = 0xBF, Oem3 = 0xC0,
    Oem4 = 0xDB, Oem5 = 0xDC, Oem6 = 0xDD, Oem7 = 0xDE, Oem102 = 0xE2,
}

/// <summary>Translates Avalonia keys and modifiers into what the remote machine is sent.</summary>
public static class KeyMap
{
    /// <summary>The virtual key for an Avalonia key, or null for a key with none.</summary>
    public static VirtualKey? ToVirtualKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => VirtualKey.A + (uint)(key - Key.A),
        >= Key.D0 and <= Key.D9 => VirtualKey.Number0 + (uint)(key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => VirtualKey.NumberPad0 + (uint)(key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => VirtualKey.F1 + (uint)(key - Key.F1),
        Key.Back => VirtualKey.Back,
        Key.Tab => VirtualKey.Tab,
        Key.Clear => VirtualKey.Clear,
        Key.Enter => VirtualKey.Enter,
        Key.Pause => VirtualKey.Pause,
        Key.CapsLock => VirtualKey.CapsLock,
        Key.Escape => VirtualKey.Escape,
        Key.Space => VirtualKey.Space,
        Key.PageUp => VirtualKey.PageUp,
        Key.PageDown => VirtualKey.PageDown,
        Key.End => VirtualKey.End,
        Key.Home => VirtualKey.Home,
        Key.Left => VirtualKey.Left,
        Key.Up => VirtualKey.Up,
        Key.Right => VirtualKey.Right,
        Key.Down => VirtualKey.Down,
        Key.PrintScreen => VirtualKey.PrintScreen,
        Key.Insert => VirtualKey.Insert,
        Key.Delete => VirtualKey.Delete,
        Key.LWin => VirtualKey.LeftWindows,
        Key.RWin => VirtualKey.RightWindows,
        Key.Apps => VirtualKey.Application,
        Key.Multiply => VirtualKey.Multiply,
        Key.Add => VirtualKey.Add,
        Key.Subtract => VirtualKey.Subtract,
        Key.Decimal => VirtualKey.Decimal,
        Key.Divide => VirtualKey.Divide,
        Key.NumLock => VirtualKey.NumberKeyLock,
        Key.Scroll => VirtualKey.Scroll,
        Key.LeftShift => VirtualKey.LeftShift,
        Key.RightShift => VirtualKey.RightShift,
        Key.LeftCtrl => VirtualKey.LeftControl,
        Key.RightCtrl => VirtualKey.RightControl,
        Key.LeftAlt => VirtualKey.LeftMenu,
        Key.RightAlt => VirtualKey.RightMenu,
        Key.OemSemicolon => VirtualKey.Oem1,
        Key.OemPlus => VirtualKey.OemPlus,
        Key.OemComma => VirtualKey.OemComma,
        Key.OemMinus => VirtualKey.OemMinus,
        Key.OemPeriod => VirtualKey.OemPeriod,
        Key.OemQuestion => VirtualKey.Oem2,
        Key.OemTilde => VirtualKey.Oem3,
        Key.OemOpenBrackets => VirtualKey.Oem4,
        Key.OemPipe => VirtualKey.Oem5,
        Key.OemCloseBrackets => VirtualKey.Oem6,
        Key.OemQuotes => VirtualKey.Oem7,
        Key.OemBackslash => VirtualKey.Oem102,
        _ => null,
    };

    public static ProtocolModifiers ToModifiers(KeyModifiers modifiers)
    {
        var result = default(ProtocolModifiers);
        if (modifiers.HasFlag(KeyModifiers.Shift)) result |= ProtocolModifiers.Shift;
        if (modifiers.HasFlag(KeyModifiers.Control)) result |= ProtocolModifiers.Control;
        if (modifiers.HasFlag(KeyModifiers.Alt)) result |= ProtocolModifiers.Alt;
        if (modifiers.HasFlag(KeyModifiers.Meta)) result |= ProtocolModifiers.Meta;
        return result;
    }
}
