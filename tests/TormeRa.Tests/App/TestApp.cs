using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using ValsaTec;

[assembly: AvaloniaTestApplication(typeof(TormeRa.Tests.App.TestApp))]

namespace TormeRa.Tests.App;

/// <summary>
/// The program's own builder (Program.BuildAvaloniaApp) on Avalonia's headless platform, with its
/// settings, log and cache in a folder of the test run.
/// </summary>
public static class TestApp
{
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("tormera-config-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        return Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Creates and shows the main window, then lets its Opened work run.</summary>
    public static MainWindow OpenMainWindow()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public static ITormeRaHtmlPanel ResultsPanel(this MainWindow window) =>
        (ITormeRaHtmlPanel)window.FindControl<ContentControl>("HtmlContentHost")!.Content!;

    public static ITormeRaHtmlPanel ContextPanel(this MainWindow window) =>
        (ITormeRaHtmlPanel)window.FindControl<ContentControl>("ContextHtmlContentHost")!.Content!;
}
