using System.ComponentModel;
using System.Diagnostics;
using EvnoNo.Agent.Helper;

namespace EvnoNo.Agent.Session;

/// <summary>
/// Whether this agent runs with administrator rights, and starting it again with them when a
/// viewer asks (the <c>--elevated</c> instance takes over the session's approvals from
/// <see cref="ElevationHandoff"/>).
/// </summary>
public static class ElevationService
{
    /// <summary>True for an elevated process on Windows, and for root elsewhere.</summary>
    public static bool IsElevated => Environment.IsPrivilegedProcess;

    /// <summary>The localisation key Settings shows for what an elevation request would do here.</summary>
    public static string DescribeCapability()
    {
        if (!OperatingSystem.IsWindows()) return "ElevationUnavailable";
        if (IsElevated) return "ElevationAlready";
        // With the lock-screen helper, or with prompts on the ordinary desktop, the viewer can see
        // and answer the Windows prompt; otherwise somebody at the machine has to.
        return HelperInstall.Status() == HelperStatus.Running || !SecureDesktopPolicy.PromptsOnSecureDesktop
            ? "ElevationViaHelper"
            : "ElevationNeedsSomebody";
    }

    /// <summary>
    /// Starts this program again elevated with <c>--elevated</c>, after the approvals were handed
    /// over. False, and the handover withdrawn, when the prompt is declined or this is not Windows.
    /// </summary>
    public static bool TryRestartElevated()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { Length: > 0 } self)
        {
            ElevationHandoff.Clear();
            return false;
        }
        try
        {
            using var elevated = Process.Start(new ProcessStartInfo(self, "--elevated") { UseShellExecute = true, Verb = "runas" });
            return elevated is not null;
        }
        catch (Win32Exception)
        {
            // Declined at the prompt (ERROR_CANCELLED) or not startable at all.
            ElevationHandoff.Clear();
            return false;
        }
    }
}
