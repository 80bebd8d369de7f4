using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using EvnoNo.Agent.Helper;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Capture.Windows;

/// <summary>
/// Plays the viewer's input on this Windows desktop with SendInput. While the picture comes from
/// the lock-screen helper, input goes to the helper instead, which can reach that desktop.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SendInputInjector : IInputInjector
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMoveFlag = 0x0001;
    private const uint LeftDown = 0x0002, LeftUp = 0x0004;
    private const uint RightDown = 0x0008, RightUp = 0x0010;
    private const uint MiddleDown = 0x0020, MiddleUp = 0x0040;
    private const uint XDown = 0x0080, XUp = 0x0100;
    private const uint WheelFlag = 0x0800;
    private const uint HorizontalWheelFlag = 0x1000;
    private const uint VirtualDesk = 0x4000;
    private const uint Absolute = 0x8000;
    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;
    private const uint KeyUnicode = 0x0004;
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;

    // Keys Windows marks as extended: without the flag the arrows would arrive as the numeric pad's.
    private static readonly HashSet<uint> ExtendedKeys =
    [
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, // page, end/home, arrows, print, insert, delete
        0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5,                          // windows, apps, divide, num lock, right ctrl/alt
    ];

    private readonly SecureDesktopCapture? _secure;

    /// <param name="secure">The capture the session is shown through, when the helper may supply it.</param>
    public SendInputInjector(SecureDesktopCapture? secure = null)
    {
        _secure = secure;
    }

    public void Inject(in InputEvent input, MonitorDescriptor monitor)
    {
        if (_secure is not null && _secure.TrySendInput(input))
            return;

        switch (input.Type)
        {
            case InputEventType.MouseMove:
                Send(Mouse(input, monitor, MouseMoveFlag, 0));
                break;
            case InputEventType.MouseButton:
                var (flag, data) = input.Button switch
                {
                    MouseButton.Right => (input.IsPressed ? RightDown : RightUp, 0u),
                    MouseButton.Middle => (input.IsPressed ? MiddleDown : MiddleUp, 0u),
                    MouseButton.XButton1 => (input.IsPressed ? XDown : XUp, 1u),
                    MouseButton.XButton2 => (input.IsPressed ? XDown : XUp, 2u),
                    _ => (input.IsPressed ? LeftDown : LeftUp, 0u),
                };
                Send(Mouse(input, monitor, MouseMoveFlag | flag, data));
                break;
            case InputEventType.MouseWheel:
                if (input.WheelDeltaY != 0)
                    Send(Mouse(input, monitor, MouseMoveFlag | WheelFlag, unchecked((uint)input.WheelDeltaY)));
                if (input.WheelDeltaX != 0)
                    Send(Mouse(input, monitor, MouseMoveFlag | HorizontalWheelFlag, unchecked((uint)input.WheelDeltaX)));
                break;
            case InputEventType.Key:
                var key = (ushort)input.KeyCode;
                Send(new Input
                {
                    Type = InputKeyboard,
                    Keyboard = new KeyboardInput
                    {
                        VirtualKey = key,
                        ScanCode = (ushort)MapVirtualKey(key, 0),
                        Flags = (ExtendedKeys.Contains(key) ? KeyExtended : 0) | (input.IsPressed ? 0 : KeyUp),
                    },
                });
                break;
            case InputEventType.Text:
                // Each UTF-16 unit goes down and up as itself, so any character can be typed whatever
                // the keyboard layout.
                var units = new List<Input>();
                foreach (var unit in input.Text ?? "")
                {
                    units.Add(new Input { Type = InputKeyboard, Keyboard = new KeyboardInput { ScanCode = unit, Flags = KeyUnicode } });
                    units.Add(new Input { Type = InputKeyboard, Keyboard = new KeyboardInput { ScanCode = unit, Flags = KeyUnicode | KeyUp } });
                }
                if (units.Count > 0)
                    SendInput((uint)units.Count, units.ToArray(), Marshal.SizeOf<Input>());
                break;
        }
    }

    /// <summary>
    /// Windows only lets a service or the system account raise the secure attention sequence, which
    /// is what the lock-screen helper runs as; any other process asks the helper to.
    /// </summary>
    public bool TrySendSecureAttention()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!identity.IsSystem)
            return _secure?.TrySendSecureAttention() == true;
        try
        {
            SendSAS(false);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public bool TryBlockLocalInput(bool block) => PrivacyScreen.TryBlockInput(block);

    public void Dispose() => PrivacyScreen.TryBlockInput(false);

    /// <summary>
    /// A pointer event at the fractions of <paramref name="monitor"/>, in the 0..65535 range
    /// SendInput spreads over the whole virtual desktop.
    /// </summary>
    private static Input Mouse(in InputEvent input, MonitorDescriptor monitor, uint flags, uint data)
    {
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen);
        int width = Math.Max(GetSystemMetrics(SmCxVirtualScreen) - 1, 1), height = Math.Max(GetSystemMetrics(SmCyVirtualScreen) - 1, 1);
        double x = monitor.X + Math.Clamp(input.X, 0f, 1f) * (monitor.Width - 1);
        double y = monitor.Y + Math.Clamp(input.Y, 0f, 1f) * (monitor.Height - 1);
        return new Input
        {
            Type = InputMouse,
            Mouse = new MouseInput
            {
                X = (int)Math.Round((x - left) * 65535 / width),
                Y = (int)Math.Round((y - top) * 65535 / height),
                MouseData = data,
                Flags = flags | Absolute | VirtualDesk,
            },
        };
    }

    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    // The union follows the type at the pointer-size alignment its fields need: offset 8 in a 64-bit
    // process, 4 in a 32-bit one.
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;

        public MouseInput Mouse { set => Union.Mouse = value; }
        public KeyboardInput Keyboard { set => Union.Keyboard = value; }
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);
}
