using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using EvnoNo.Protocol.Contracts;
using Microsoft.Win32;

namespace EvnoNo.Agent.Diagnostics;

/// <summary>What this machine is, as the server's device record shows it.</summary>
public static class MachineInventory
{
    /// <summary>This machine's address as seen from the internet, once discovered.</summary>
    public static string? PublicIpAddress { get; set; }

    /// <summary>
    /// Each call gathers everything anew, and the interfaces are listed twice.
    /// </summary>
    public static DeviceInventory Collect()
    {
        var (model, manufacturer) = ReadModel();
        // Link-local IPv6 addresses are left out. Only 6-byte hardware addresses are kept, and
        // duplicates are dropped. Uptime is milliseconds since boot divided by 1000, e.g.
        // 90,061,000 ms gives 90,061 s. The memory figure is what the GC sees as available.
        return new DeviceInventory
        {
            OsDescription = RuntimeInformation.OSDescription,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            CpuName = ReadCpuName(),
            CpuCores = Environment.ProcessorCount,
            TotalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            IpAddresses = ActiveInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal)
                .Select(a => a.Address.ToString())
                .ToArray(),
            MacAddresses = ActiveInterfaces()
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6)
                .Select(b => string.Join(':', b.Select(x => x.ToString("X2"))))
                .Distinct()
                .ToArray(),
            PublicIpAddress = PublicIpAddress ?? string.Empty,
            LoggedInUser = Environment.UserName,
            Disks = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => new DiskInfo { Name = d.Name, FileSystem = d.DriveFormat, TotalBytes = d.TotalSize, FreeBytes = d.AvailableFreeSpace })
                .ToArray(),
            UptimeSeconds = Environment.TickCount64 / 1000,
            Model = model,
            Manufacturer = manufacturer,
        };
    }

    private static IEnumerable<NetworkInterface> ActiveInterfaces()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            // A failed enumeration leaves the address lists empty rather than failing the
            // inventory.
            return [];
        }
    }

    private static string ReadCpuName()
    {
        if (OperatingSystem.IsWindows())
        {
            // Only the first processor's key is read.
            return ReadRegistry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        }

        // Linux: the first "model name" line of /proc/cpuinfo.
        var line = ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal));
        // "model name : X" gives "X". With no colon, IndexOf is -1, so the whole line is kept.
        return line?[(line.IndexOf(':') + 1)..].Trim() ?? string.Empty;
    }

    private static (string Model, string Manufacturer) ReadModel()
    {
        if (OperatingSystem.IsWindows())
        {
            return (ReadRegistry(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
                ReadRegistry(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"));
        }

        // Where these files are missing, both values are empty.
        return (ReadLines("/sys/class/dmi/id/product_name").FirstOrDefault()?.Trim() ?? string.Empty,
            ReadLines("/sys/class/dmi/id/sys_vendor").FirstOrDefault()?.Trim() ?? string.Empty);
    }

    [SupportedOSPlatform("windows")]
    private static string ReadRegistry(string path, string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(path);
        // A missing key or a value that is not a string gives an empty string.
        return key?.GetValue(name) as string ?? string.Empty;
    }

    private static string[] ReadLines(string path)
    {
        try
        {
            // The file can still vanish or be unreadable after the check; both give no lines.
            return File.Exists(path) ? File.ReadAllLines(path) : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
