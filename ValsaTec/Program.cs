/*
 * Starts the desktop app: Velopack startup handling runs first, then a Mac web view diagnostics
 * call, then Avalonia is configured and run under the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace ValsaTec;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs before any Avalonia setup, with automatic applying of updates at startup
        // switched off.
        Velopack.VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .Run();

        MacWebViewStartupDiagnostics.Initialize(false, null);

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions
            {
                DisableNativeMenus = false,
                DisableDefaultApplicationMenuItems = false
            })
            .WithInterFont()
            .LogToTrace();
}
