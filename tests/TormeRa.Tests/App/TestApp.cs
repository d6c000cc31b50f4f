using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ValsaTec;

[assembly: AvaloniaTestApplication(typeof(TormeRa.Tests.App.TestApp))]
// The interface language and the program's file lists are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
    public static MainWindow OpenMainWindow(bool keepSettings = false)
    {
        // Each test's window starts as a first run of the program: no settings, no files, no results.
        ValsaTec.App.dicFiles.Clear();
        ValsaTec.App.searchResult.Clear();
        if (!keepSettings && Directory.Exists(Path.Combine(ConfigHome, "TormeRa")))
            File.Delete(Path.Combine(ConfigHome, "TormeRa", "settings.json"));
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Calls one of the window's own members (handlers included) and waits for it.</summary>
    public static async Task<object> Call(this MainWindow window, string member, params object[] args)
    {
        var method = typeof(MainWindow).GetMethod(member, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                     ?? throw new MissingMethodException(nameof(MainWindow), member);
        var result = method.Invoke(window, args);
        if (result is Task task)
        {
            await task;
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }

        return result;
    }

    public static T Field<T>(this MainWindow window, string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(window)!;

    /// <summary>Runs the UI thread's work until the condition holds (handlers that are async void).</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not finish in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static async Task<T> WaitFor<T>(Func<T> find) where T : class
    {
        T found = null;
        await WaitUntil(() => (found = find()) != null);
        return found;
    }

    /// <summary>The dialog the window shows on top (message, confirmation, preferences, licence...).</summary>
    public static async Task<Window> Dialog(this MainWindow window)
    {
        await WaitUntil(() => window.OwnedWindows.Count > 0);
        return window.OwnedWindows[^1];
    }

    public static string Texts(this Window dialog) =>
        string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    public static void Click(this Window dialog, string buttonText)
    {
        var button = dialog.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == buttonText);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public static void Click(this MainWindow window, string buttonName)
    {
        window.FindControl<Button>(buttonName)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Two small text files that share the words "lazy" and "river".</summary>
    public static TempFolder Documents()
    {
        var folder = new TempFolder();
        folder.File("alpha.txt", "The quick brown fox jumps over the lazy dog near the river bank.");
        folder.File("beta.txt", "A lazy afternoon by the river; no foxes here.");
        return folder;
    }

    /// <summary>Types the words and presses Search, then waits for the result page.</summary>
    public static async Task Search(this MainWindow window, string words)
    {
        window.FindControl<TextBox>("TextBoxSearchText")!.Text = words;
        window.Click("BtnSearch");
        await WaitUntil(() => !window.Field<bool>("_isSearching") && window.ResultsPanel().Text.Contains("found"));
    }

    public static string Status(this MainWindow window) => window.Field<TextBlock>("_statusText").Text ?? "";

    public static ITormeRaHtmlPanel ResultsPanel(this MainWindow window) =>
        (ITormeRaHtmlPanel)window.FindControl<ContentControl>("HtmlContentHost")!.Content!;

    public static ITormeRaHtmlPanel ContextPanel(this MainWindow window) =>
        (ITormeRaHtmlPanel)window.FindControl<ContentControl>("ContextHtmlContentHost")!.Content!;
}
