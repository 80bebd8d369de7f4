using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Session;

/// <summary>
/// A viewer's power request carried out on this Windows machine: lock, sign out, restart, shut down;
/// and the load figures a session reports of it.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsPower
{
    private const uint LogOff = 0x0;
    private const uint PlannedOther = 0x80000000;
    private const uint ShareReadWrite = 3;
    private const uint OpenExisting = 3;
    private const uint DiskPerformance = 0x00070020;
    /// <summary>Physical drives looked for; the numbers of removed drives stay empty.</summary>
    private const int MaxDrives = 16;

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

    /// <summary>Busy and total time of all CPUs since boot, in 100 ns ticks.</summary>
    public static (long Busy, long Total) ReadCpu()
    {
        // Kernel time includes the idle time.
        return GetSystemTimes(out var idle, out var kernel, out var user) ? (kernel + user - idle, kernel + user) : (0, 0);
    }

    public static (long Used, long Total) ReadMemory()
    {
        var status = new MemoryStatus { Length = Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref status) ? ((long)(status.TotalPhys - status.AvailPhys), (long)status.TotalPhys) : (0, 0);
    }

    /// <summary>Bytes read and written by the physical disks since boot.</summary>
    public static long ReadDisk()
    {
        long bytes = 0;
        // DISK_PERFORMANCE: bytes read and bytes written come first, 88 bytes in all.
        var performance = new long[11];
        for (var drive = 0; drive < MaxDrives; drive++)
        {
            // No access is asked for, so this needs no administrator rights.
            using var disk = CreateFile($@"\\.\PhysicalDrive{drive}", 0, ShareReadWrite, 0, OpenExisting, 0, 0);
            if (!disk.IsInvalid && DeviceIoControl(disk, DiskPerformance, 0, 0, performance, performance.Length * sizeof(long), out _, 0))
            {
                bytes += performance[0] + performance[1];
            }
        }
        return bytes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public int Length;
        public int Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("user32.dll")]
    public static extern bool LockWorkStation();

    [DllImport("user32.dll")]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize, [Out] long[] output, int outputSize,
        out int returned, nint overlapped);
}
