using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(EvnoNo.Tests.App.AppTestBuilder))]

namespace EvnoNo.Tests.App;

/// <summary>
/// The app's own Application (App.axaml: theme, resources, tray icon) on the headless platform, with
/// the desktop lifetime its start-up and tray handlers work through (put in place by the tests).
/// </summary>
public static class AppTestBuilder
{
    public static ClassicDesktopStyleApplicationLifetime Desktop { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<EvnoNo.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
