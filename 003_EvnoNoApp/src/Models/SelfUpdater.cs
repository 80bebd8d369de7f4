using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EvnoNo.App.Models;

// A running program file cannot be overwritten, so an update is finished by the new build: the
// old instance starts the downloaded program with its own path and process id and exits; the new
// build waits for it to go, copies itself over the old file, starts that and exits in turn. A
// downloaded installer package instead does its own replacing.
public static class SelfUpdater
{
    private const string TakeOverFlag = "--take-over-update";

    /// <summary>
    /// True when this process was started to finish an update: the old program file now holds
    /// this build and has been started, so this process only has to exit.
    /// </summary>
    public static bool TryTakeOverLegacyUpdate()
    {
        var args = Environment.GetCommandLineArgs();
        var at = Array.FindIndex(args, a => a.Equals(TakeOverFlag, StringComparison.OrdinalIgnoreCase));
        if (at < 0 || args.Length < at + 3 || Environment.ProcessPath is not { Length: > 0 } self)
        {
            return false;
        }

        var target = args[at + 1];
        if (int.TryParse(args[at + 2], out var oldProcess))
        {
            try
            {
                using var old = Process.GetProcessById(oldProcess);
                old.WaitForExit(30_000);
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        // The old file may stay locked for a moment after its process ends.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(self, target, overwrite: true);
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < 20)
            {
                Thread.Sleep(500);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Starting the old build again beats leaving the machine with none running.
                break;
            }
        }

        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        return true;
    }

    /// <summary>
    /// Starts the downloaded build (or installer) to replace this one; the caller then shuts the
    /// app down. Asks for administrator rights when the program's folder is not writable, and a
    /// declined prompt comes back as a Win32Exception with code 1223.
    /// </summary>
    public static void ReplaceAndRestart(string installerPath, string? arguments)
    {
        var current = Environment.ProcessPath
                      ?? throw new InvalidOperationException("Cannot tell which program file to replace.");
        var isProgram = Path.GetExtension(installerPath).Equals(".exe", StringComparison.OrdinalIgnoreCase);
        var startInfo = new ProcessStartInfo(installerPath,
            arguments ?? (isProgram ? $"{TakeOverFlag} \"{current}\" {Environment.ProcessId}" : ""))
        {
            UseShellExecute = true,
        };
        if (!CanWrite(Path.GetDirectoryName(current)!))
        {
            startInfo.Verb = "runas";
        }
        Process.Start(startInfo)?.Dispose();
    }

    private static bool CanWrite(string directory)
    {
        try
        {
            var probe = Path.Combine(directory, $".evnono-update-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
