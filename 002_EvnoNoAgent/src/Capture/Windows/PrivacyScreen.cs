using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace EvnoNo.Agent.Capture.Windows;

/// <summary>
/// Privacy mode on this Windows machine: a black window over every monitor that screen capture
/// leaves out, so the person at the machine sees nothing while the viewer still sees the desktop,
/// and low-level hooks that drop the local keyboard and mouse while injected input passes.
/// </summary>
/// <remarks>
/// Both need a thread that pumps messages, so they share one that starts on first use.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class PrivacyScreen
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const uint KeyboardInjected = 0x10;
    private const uint MouseInjected = 0x01;
    private const uint WsPopup = 0x80000000;
    private const uint WsVisible = 0x10000000;
    private const uint WsExTopmost = 0x08, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000, WsExNoActivate = 0x08000000;
    private const uint LwaAlpha = 0x2;
    private const uint WdaExcludeFromCapture = 0x11;
    private const int BlackBrush = 4;
    private const uint PmRemove = 0x1;
    private const uint QsAllInput = 0x04FF;
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;

    private static readonly Lock Gate = new();
    private static readonly ConcurrentQueue<Action> Work = new();
    private static readonly HookProc KeyboardProc = (code, message, data) => Filter(code, message, data, keyboard: true);
    private static readonly HookProc MouseProc = (code, message, data) => Filter(code, message, data, keyboard: false);
    private static readonly WndProc WindowProc = DefWindowProc;
    private static Thread? _thread;
    private static nint _window, _keyboardHook, _mouseHook;
    private static volatile bool _blocking;

    /// <summary>Shows or removes the black screen; false when this Windows cannot hide it from capture.</summary>
    public static bool TryBlank(bool blank) => Run(() => blank ? ShowBlank() : HideBlank());

    /// <summary>Drops or lets through the local keyboard and mouse.</summary>
    public static bool TryBlockInput(bool block)
    {
        if (!block && _keyboardHook == 0)
            return true;
        return Run(() =>
        {
            if (block && _keyboardHook == 0)
            {
                var module = GetModuleHandle(null);
                _keyboardHook = SetWindowsHookEx(WhKeyboardLl, KeyboardProc, module, 0);
                _mouseHook = SetWindowsHookEx(WhMouseLl, MouseProc, module, 0);
            }
            else if (!block)
            {
                if (_keyboardHook != 0) UnhookWindowsHookEx(_keyboardHook);
                if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
                _keyboardHook = _mouseHook = 0;
            }
            _blocking = block && _keyboardHook != 0 && _mouseHook != 0;
            return _blocking == block;
        });
    }

    private static bool ShowBlank()
    {
        if (_window != 0)
            return true;
        var window = CreateWindowEx(WsExTopmost | WsExTransparent | WsExToolWindow | WsExLayered | WsExNoActivate,
            "EvnoNoPrivacy", "", WsPopup | WsVisible,
            GetSystemMetrics(SmXVirtualScreen), GetSystemMetrics(SmYVirtualScreen),
            GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen), 0, 0, 0, 0);
        if (window == 0)
            return false;
        // Without the capture exclusion (before Windows 10 2004) the viewer would see the black
        // window too, so the screen is not blanked at all.
        if (!SetLayeredWindowAttributes(window, 0, 255, LwaAlpha) || !SetWindowDisplayAffinity(window, WdaExcludeFromCapture))
        {
            DestroyWindow(window);
            return false;
        }
        _window = window;
        return true;
    }

    private static bool HideBlank()
    {
        if (_window != 0)
            DestroyWindow(_window);
        _window = 0;
        return true;
    }

    /// <summary>Swallows every event that did not come from SendInput.</summary>
    private static nint Filter(int code, nint message, nint data, bool keyboard)
    {
        if (code >= 0 && _blocking)
        {
            // The flags sit after vkCode, scanCode in the keyboard record and after pt, mouseData
            // in the mouse record.
            var flags = (uint)Marshal.ReadInt32(data, keyboard ? 8 : 12);
            if ((flags & (keyboard ? KeyboardInjected : MouseInjected)) == 0)
                return 1;
        }
        return CallNextHookEx(0, code, message, data);
    }

    /// <summary>Runs <paramref name="work"/> on the message thread and waits for its answer.</summary>
    private static bool Run(Func<bool> work)
    {
        lock (Gate)
        {
            if (_thread is null)
            {
                _thread = new Thread(Pump) { IsBackground = true, Name = "EvnoNo privacy" };
                _thread.Start();
            }
        }
        var done = new TaskCompletionSource<bool>();
        Work.Enqueue(() =>
        {
            // A failure must not end the thread, which the other half of privacy mode may be using.
            try { done.TrySetResult(work()); }
            catch (Exception ex) when (ex is ExternalException or EntryPointNotFoundException or DllNotFoundException)
            { done.TrySetResult(false); }
        });
        return done.Task.Wait(TimeSpan.FromSeconds(5)) && done.Task.Result;
    }

    private static void Pump()
    {
        var windowClass = new WndClass
        {
            Size = Marshal.SizeOf<WndClass>(),
            Proc = WindowProc,
            Instance = GetModuleHandle(null),
            Background = GetStockObject(BlackBrush),
            ClassName = "EvnoNoPrivacy",
        };
        RegisterClassEx(ref windowClass);
        while (true)
        {
            while (PeekMessage(out var message, 0, 0, 0, PmRemove))
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
            while (Work.TryDequeue(out var action))
                action();
            MsgWaitForMultipleObjects(0, null, false, 20, QsAllInput);
        }
    }

    private delegate nint HookProc(int code, nint message, nint data);

    private delegate nint WndProc(nint window, uint message, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClass
    {
        public int Size;
        public uint Style;
        public WndProc Proc;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Window;
        public uint Message;
        public nint WParam, LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WndClass windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style, int x, int y,
        int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("gdi32.dll")]
    private static extern nint GetStockObject(int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool PeekMessage(out Msg message, nint window, uint min, uint max, uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DispatchMessage(ref Msg message);

    [DllImport("user32.dll")]
    private static extern uint MsgWaitForMultipleObjects(uint count, nint[]? handles, bool waitAll, uint milliseconds, uint wakeMask);
}
