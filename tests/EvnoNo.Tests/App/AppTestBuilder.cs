using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(EvnoNo.Tests.App.AppTestBuilder))]

namespace EvnoNo.Tests.App;

/// <summary>The app's own Application (App.axaml: theme, resources, tray icon) on the headless platform.</summary>
public static class AppTestBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<EvnoNo.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
