using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace EvnoNo.Agent.Client;

/// <summary>
/// Installing the portable copy for the current Windows account (no administrator rights), and
/// starting with Windows. Elsewhere nothing is installed and nothing can be.
/// </summary>
public static class InstallationService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "EvnoNo";

    public static InstallationState Describe()
    {
        // An unknown executable path becomes empty, which keeps CanInstall false below.
        var current = Environment.ProcessPath ?? "";
        if (!OperatingSystem.IsWindows())
        {
            return new InstallationState { IsInstalled = false, DefaultTargetDirectory = "", CurrentExecutable = current, CanInstall = false };
        }

        var target = DefaultTarget();
        var directory = Path.GetDirectoryName(current) ?? "";
        // Installed means running from the per-user location or from Program Files, where a machine
        // installer puts it.
        var installed = SameDirectory(directory, target)
                        || IsUnder(directory, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                        || IsUnder(directory, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        return new InstallationState
        {
            IsInstalled = installed,
            DefaultTargetDirectory = target,
            CurrentExecutable = current,
            CanInstall = !installed && current.Length > 0,
        };
    }

    /// <summary>Whether this machine starts EvnoNo at sign-in (the account's Run key).</summary>
    public static bool StartsWithSystem()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // An empty value counts as not starting with the system.
        return key?.GetValue(RunValue) is string { Length: > 0 };
    }

    /// <summary>
    /// Turns starting at sign-in on or off; false when it cannot be, as for a portable copy, which
    /// may be gone by the next sign-in.
    /// </summary>
    public static bool SetStartWithSystem(bool enable)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var state = Describe();
        // Turning the start off is always tried. Turning it on needs an installed copy.
        if (enable && !state.IsInstalled) return false;
        // The path of the running copy is what gets registered.
        return SetRunValue(enable ? state.CurrentExecutable : null);
    }

    /// <summary>
    /// Copies this program's folder to <paramref name="targetDirectory"/> and adds the shortcuts asked
    /// for and the start at sign-in. Null when that worked, else what went wrong.
    /// </summary>
    public static string? Install(string targetDirectory, bool startMenuShortcut, bool desktopShortcut, bool startWithSystem)
    {
        if (!OperatingSystem.IsWindows()) return "Installing is only available on Windows.";
        if (Environment.ProcessPath is not { Length: > 0 } current) return "Cannot tell which executable is running.";
        try
        {
            var source = Path.GetDirectoryName(current)!;
            // Expands variables such as %LOCALAPPDATA% and makes the target absolute.
            var target = Path.GetFullPath(Environment.ExpandEnvironmentVariables(targetDirectory));
            var executable = Path.Combine(target, Path.GetFileName(current));
            // Installing in place copies nothing but still adds the shortcuts and the start at
            // sign-in.
            if (!SameDirectory(source, target))
            {
                // All subfolders are copied with their layout. An earlier install at the target is
                // overwritten file by file.
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(file, destination, overwrite: true);
                }
            }
            if (startMenuShortcut)
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EvnoNo.lnk"), executable);
            if (desktopShortcut)
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EvnoNo.lnk"), executable);
            // The files are already in place by now, so this is reported as a partial success.
            if (startWithSystem && !SetRunValue(executable))
                return "Installed, but starting with Windows could not be turned on.";
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException or COMException)
        {
            // The exception text is returned as the message for the user.
            return ex.Message;
        }
    }

    private static string DefaultTarget() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EvnoNo");

    [SupportedOSPlatform("windows")]
    private static bool SetRunValue(string? executable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so folders with spaces survive. The copy then starts with
            // --background.
            if (executable is null)
                key.DeleteValue(RunValue, throwOnMissingValue: false);
            else
                key.SetValue(RunValue, $"\"{executable}\" --background");
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Windows paths compare without regard to case, and a trailing separator is ignored, so
    /// "C:\A\" matches "C:\A".
    /// </summary>
    private static bool SameDirectory(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A separator is appended so "C:\Program Files2" does not count as under "C:\Program Files".
    /// An unknown root (empty) never matches.
    /// </summary>
    private static bool IsUnder(string directory, string root) =>
        root.Length > 0 && Path.GetFullPath(directory).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    [SupportedOSPlatform("windows")]
    private static void CreateShortcut(string path, string executable)
    {
        // The shell link object is created, filled in, saved with Save(path, true), and released.
        var link = (IShellLinkW)new ShellLink();
        link.SetPath(executable);
        link.SetWorkingDirectory(Path.GetDirectoryName(executable)!);
        link.SetIconLocation(executable, 0);
        ((IPersistFile)link).Save(path, true);
        Marshal.ReleaseComObject(link);
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// The method order must match the COM vtable. The unused members keep SetPath and the others
    /// at their slots.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath(nint file, int maxPath, nint findData, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription(nint name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(nint directory, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments(nint arguments, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation(nint iconPath, int maxPath, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
