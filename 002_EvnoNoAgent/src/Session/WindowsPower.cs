using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Session;

/// <summary>
/// A viewer's power request carried out on this Windows machine: lock, sign out, restart, shut down.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsPower
{
    private const uint LogOff = 0x0;
    private const uint PlannedOther = 0x80000000;

    public static bool TryRun(PowerAction action) => action switch
    {
        PowerAction.Lock => LockWorkStation(),
        PowerAction.SignOut => ExitWindowsEx(LogOff, PlannedOther),
        // shutdown.exe takes the shutdown privilege itself, which this process may not hold.
        PowerAction.Restart => Shutdown("/r /t 0"),
        PowerAction.ShutDown => Shutdown("/s /t 0"),
        _ => false,
    };

    private static bool Shutdown(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    [DllImport("user32.dll")]
    public static extern bool LockWorkStation();

    [DllImport("user32.dll")]
    private static extern bool ExitWindowsEx(uint flags, uint reason);
}
