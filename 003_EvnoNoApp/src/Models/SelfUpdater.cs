using System.Diagnostics;
using EvnoNo.Agent.Client;

namespace EvnoNo.App.Models;

// Hands a downloaded installer the job of replacing this copy. The installer runs on its own and
// starts the new version; this process only has to get out of its way.
public static class SelfUpdater
{
    // An update that an older build downloaded but did not get to run leaves the installer's path
    // here; the next start runs it instead of coming up.
    private static string PendingFile => Path.Combine(AgentSettings.DataDirectory, "update.pending");

    /// <summary>Runs an installer an older instance left behind. True when this process should exit.</summary>
    public static bool TryTakeOverLegacyUpdate()
    {
        try
        {
            if (!File.Exists(PendingFile))
            {
                return false;
            }

            var installer = File.ReadAllText(PendingFile).Trim();
            // Removed first, so a failing installer cannot make every later start exit.
            File.Delete(PendingFile);
            if (!File.Exists(installer))
            {
                return false;
            }

            ReplaceAndRestart(installer, null);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the installer. On Windows it asks for administrator rights; a refusal surfaces as a
    /// Win32Exception with code 1223 for the caller to explain.
    /// </summary>
    public static void ReplaceAndRestart(string installerPath, string? arguments)
    {
        Process.Start(new ProcessStartInfo(installerPath, arguments ?? string.Empty)
        {
            UseShellExecute = true,
            Verb = OperatingSystem.IsWindows() ? "runas" : string.Empty,
        });
    }
}
