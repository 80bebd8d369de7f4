using System;
using System.Linq;
using System.Runtime.Versioning;
using Avalonia;
using SkiaSharp;
using EvnoNo.Agent.Client;

namespace EvnoNo.App
{
    internal sealed class Program
    {
        public static SingleInstance? Instance { get; private set; }
        public static ProtocolRequest? Launch { get; private set; }

        /// <summary>
        /// True when launched with --background or --tray: the window stays
        /// hidden until the user opens it from the tray.
        /// </summary>
        public static bool StartedInBackground { get; private set; }

        /// <summary>True when launched with --elevated.</summary>
        public static bool StartedElevated { get; private set; }

        /// <summary>
        /// Helper modes of the same exe; they run without Avalonia.
        /// Returns null when no helper mode was requested.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static int? RunHelperMode(string[] args)
        {
            // Flags are checked in this order and the first match wins. Any other arguments are
            // ignored in helper modes.
            if (args.Any(a => a.Equals("--helper-service", StringComparison.OrdinalIgnoreCase)))
            {
                Agent.Helper.HelperServiceHost.Run();
                return 0;
            }

            // `--install-helper` installs the helper and `--remove-helper`
            // removes it again.
            if (args.Any(a => a.Equals("--install-helper", StringComparison.OrdinalIgnoreCase)))
            {
                var (installed, installMessage) = Agent.Helper.HelperInstall.Install();
                Agent.Helper.HelperLog.Write(
                    $"--install-helper: {(installed ? "ok" : "failed")} - {installMessage}");
                Console.WriteLine(installMessage);
                // Exit code 0 on success, 1 on failure, for the caller of the installer.
                return installed ? 0 : 1;
            }

            if (args.Any(a => a.Equals("--remove-helper", StringComparison.OrdinalIgnoreCase)))
            {
                var (removed, removeMessage) = Agent.Helper.HelperInstall.Remove();
                Agent.Helper.HelperLog.Write(
                    $"--remove-helper: {(removed ? "ok" : "failed")} - {removeMessage}");
                Console.WriteLine(removeMessage);
                return removed ? 0 : 1;
            }

            var idx = Array.FindIndex(
                args,
                a => a.Equals("--helper-desktop", StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return null;
            // A session id must follow the flag: "--helper-desktop 3" runs session 3. A missing or
            // non-integer value exits with code 2.
            if (args.Length < idx + 2 || !int.TryParse(args[idx + 1], out var sessionId))
            {
                return 2;
            }

            using var cancellation = new System.Threading.CancellationTokenSource();
            return Agent.Helper.HelperDesktopAgent
                .RunAsync(sessionId, cancellation.Token)
                .GetAwaiter()
                .GetResult();
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Helper modes run only on Windows and exit before the single-instance lock or
            // Avalonia is touched.
            if (OperatingSystem.IsWindows() && RunHelperMode(args) is { } helperExitCode)
            {
                // Main returns void, so the helper result goes out through Environment.ExitCode.
                Environment.ExitCode = helperExitCode;
                return;
            }

            Launch = ProtocolHandler.FromArguments(args);
            StartedInBackground = args.Any(argument =>
                argument.Equals("--background", StringComparison.OrdinalIgnoreCase)
                || argument.Equals("--tray", StringComparison.OrdinalIgnoreCase));

            // Finishes a self-update that an older instance already started.
            if (EvnoNo.App.Models.SelfUpdater.TryTakeOverLegacyUpdate())
            {
                // Exit without taking the single-instance lock or starting the UI.
                return;
            }

            StartedElevated = args.Any(argument =>
                argument.Equals("--elevated", StringComparison.OrdinalIgnoreCase));
            if (StartedElevated)
            {
                // Restore the non-elevated instance's access approvals.
                EvnoNo.Agent.Session.ElevationHandoff.LoadPending();
            }

            // The elevation sibling must wait for its exiting non-elevated
            // parent (which hands over the approvals). Everyone else bounces
            // straight away on duplicates.
            Instance = SingleInstance.Acquire(
                StartedElevated ? TimeSpan.FromSeconds(20) : TimeSpan.Zero);
            if (!Instance.IsFirst)
            {
                if (Launch is not null)
                {
                    // Hand the evnono:// URI to the running instance, wherever it stood among the arguments.
                    Instance.TrySend(args.First(argument => ProtocolHandler.TryParse(argument, out _)));
                }
                // A duplicate never starts the UI; it only forwards a deep link, if one was
                // parsed.
                Instance.Dispose();
                return;
            }

            // Only the first instance listens, and it starts before the UI so that forwarded links
            // are not lost.
            Instance.Listen();

            // (Re-)register the deep-link scheme so updates that change the
            // launch path repair the registration automatically.
            if (OperatingSystem.IsWindows())
            {
                ProtocolHandler.TryRegister();
            }

            try
            {
                // Blocks until the app shuts down. The finally releases the instance even if
                // startup throws.
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            finally
            {
                Instance.Dispose();
            }
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            var win32Options = new Win32PlatformOptions
            {
                CompositionMode = new[]
                {
                    Win32CompositionMode.LowLatencyDxgiSwapChain,
                    Win32CompositionMode.RedirectionSurface,
                }
            };

            return AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .With<SkiaOptions>(new SkiaOptions
                {
                    MaxGpuResourceSizeBytes = 33554432
                })
                .With(win32Options)
                .WithInterFont()
                .LogToTrace();
        }
    }
}
