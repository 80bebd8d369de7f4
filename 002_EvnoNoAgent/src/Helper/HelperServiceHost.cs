using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace EvnoNo.Agent.Helper;

/// <summary>
/// The helper's own service: nothing but the step that starts the agent, kept apart from the
/// agent's service so each can be stopped and updated without touching the other.
/// </summary>
/// <remarks>
/// A process is inside one session or another, and the work here is keeping an agent running
/// in the console session, so this service only starts and watches that agent.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class HelperServiceHost : ServiceBase
{
    private Task? _loop;
    private readonly CancellationTokenSource _lifetime = new();

    public HelperServiceHost()
    {
        // Must match the name the service is installed under, or the service control manager will
        // not accept this process as that service.
        ServiceName = "EvnoNoHelper";
    }

    public static void Run() => Run(new HelperServiceHost());

    /// <summary>
    /// Runs the same loop that the service runs, inside the current process instead.
    /// </summary>
    public static Task RunInForegroundAsync(CancellationToken cancellationToken)
        => WatchAsync(cancellationToken);

    protected override void OnStart(string[] args)
    {
        HelperLog.Write("service: starting");
        _loop = WatchAsync(_lifetime.Token);
    }

    protected override void OnStop()
    {
        HelperLog.Write("service: stopping");
        _lifetime.Cancel();
        // Bounded so stopping the service cannot hang on a loop that is slow to notice
        // cancellation; an AggregateException from a loop that ended by cancelling is expected
        // here.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
    }

    /// <summary>
    /// Keeps the agent running, in whichever session the console is in at the time.
    ///
    /// Watching rather than reacting, because the cases that need this are sessions that end in
    /// ways nothing here is asked about: logging off from the login desk does not close the
    /// session, so there is no event for it to answer to.
    /// </summary>
    private static async Task WatchAsync(CancellationToken cancellationToken)
    {
        // The agent started in the console session is this same executable, told by its arguments
        // to act as the helper.
        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
        {
            HelperLog.Write("service: cannot tell which executable to start");
            return;
        }

        Process? agent = null;
        // Minus one means no session is being served, so any real session number counts as a
        // change and starts an agent.
        int servingSession = -1;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                int session = HelperNative.ActiveConsoleSession();
                // Worked out once per pass so an agent that exits on its own is started again on
                // the next pass, even without a session change.
                bool absent = agent is null || agent.HasExited;

                // Without a console session there is no desk to hand over yet; whatever was
                // serving the old session stays until a session shows up again.
                if (session >= 0)
                {
                    if (absent || session != servingSession)
                    {
                        // Only one agent runs at a time: the one serving the old session is ended
                        // before a new one starts, so two never compete for the same pipe.
                        if (agent is not null && !agent.HasExited)
                        {
                            HelperLog.Write($"service: replacing the agent for session {servingSession}");
                            TryStop(agent);
                        }
                        agent?.Dispose();
                        agent = null;
                        try
                        {
                            agent = HelperNative.StartInSession(session, "Default",
                                executable, $"--helper-desktop {session}");
                            servingSession = session;
                            HelperLog.Write($"service: agent {agent?.Id} started in session {session}");
                        }
                        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                        {
                            // A session that has ended between the two calls is the expected way this
                            // fails on a machine that is being switched users rather than logged into.
                            HelperLog.Write($"service: could not start an agent in session {session} ({ex.Message})");
                            // Resetting here makes the next pass try again even if the console
                            // stays in the same session.
                            servingSession = -1;
                        }
                    }
                }

                // Polling once a second bounds how long a changed or ended session goes unserved;
                // cancellation ends the wait at once instead of after the full second.
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The service is being stopped; the finally takes the agent down with it.
        }
        finally
        {
            // Any agent still running is killed as the service stops, so no helper outlives the
            // service that started it.
            if (agent is not null && !agent.HasExited) TryStop(agent);
            agent?.Dispose();
            HelperLog.Write("service: stopped");
        }
    }

    /// <summary>Ends an agent that may have gone away on its own between the two calls.</summary>
    private static void TryStop(Process agent)
    {
        try
        {
            agent.Kill();
            // Waits at most two seconds; a process that is slower to exit is left to finish on its
            // own.
            agent.WaitForExit(2000);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // Already gone, or never started: either way there is nothing left to wait for.
        }
    }
}
