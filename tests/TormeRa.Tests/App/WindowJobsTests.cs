/*
 * Drives the main window on the headless platform through TestApp's helpers. Each test opens a
 * fresh window, often loads a temporary folder of two text files through the window's own
 * LoadFolderAsync, then presses buttons or calls handlers by name. It reads back the status line,
 * the results panel, the dialogs and the process-wide file list. Searches and loads finish on the
 * UI thread's queued work, so checks that follow them wait until that work is done. Every test
 * closes its window, and the next OpenMainWindow clears the shared file and result lists again.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using TormeRa.Core.Localization;
using ValsaTec;

namespace TormeRa.Tests.App;

public class WindowJobsTests
{
    /// <summary>
    /// Looks up texts through the program's localization, so the checks compare against the current
    /// interface language rather than fixed English.
    /// </summary>
    private static string L(string key) => SharedLocalizationManager.GetString(key);

    /// <summary>
    /// Returns the folder as well so the caller can dispose it. With false the load may come from
    /// the cache; the reload steps below pass true where a fresh read of the disk is needed.
    /// </summary>
    private static async Task<(MainWindow Window, TempFolder Folder)> LoadedWindow()
    {
        var folder = TestApp.Documents();
        var window = TestApp.OpenMainWindow();
        await window.Call("LoadFolderAsync", folder.Path, false);
        return (window, folder);
    }

    [AvaloniaFact]
    public async Task ASearchWithNoWords_OrNoFolder_GivesItsWarning()
    {
        var window = TestApp.OpenMainWindow();
        // An empty box is refused before the folder is checked. The first dialog warns about the
        // missing words, and only after it is closed with OK does a search for a real word reach
        // the no-folder warning.
        window.FindControl<TextBox>("TextBoxSearchText")!.Text = "";
        window.Click("BtnSearch");
        var dialog = await window.Dialog();
        Assert.Contains(L("WarningEnterSearchWords"), dialog.Texts());
        dialog.Click(L("AvaloniaOk"));

        window.FindControl<TextBox>("TextBoxSearchText")!.Text = "river";
        window.Click("BtnSearch");
        Assert.Contains(L("WarningChooseFolderOrReload"), (await window.Dialog()).Texts());
        window.Close();
    }

    [AvaloniaFact]
    public async Task EnterInTheSearchBox_Searches()
    {
        var (window, folder) = await LoadedWindow();
        using var _ = folder;
        var box = window.FindControl<TextBox>("TextBoxSearchText")!;
        box.Text = "foxes";
        // Enter is raised as a KeyDown event on the box itself. Only beta.txt contains "foxes";
        // alpha.txt has just "fox", so a result holding beta.txt alone shows that Enter ran a
        // search for the typed word.
        box.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });

        await TestApp.WaitUntil(() => window.ResultsPanel().Text.Contains("beta.txt"));
        Assert.DoesNotContain("alpha.txt", window.ResultsPanel().Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheOptionsBar_ChangesWhatTheNextSearchAndLoadFind()
    {
        var (window, folder) = await LoadedWindow();
        using var _ = folder;
        CheckBox Check(string name) => window.FindControl<CheckBox>(name)!;

        // Both files write "lazy" in lower case, so a case-sensitive search for "Lazy" finds
        // nothing.
        Check("CheckCaseSensitive").IsChecked = true;
        await window.Search("Lazy");
        Assert.Contains("No results found.", window.ResultsPanel().Text);
        Check("CheckCaseSensitive").IsChecked = false;

        // alpha.txt has "quick" but not "foxes", and beta.txt has "foxes" but not "quick". Each
        // file matches only one of the two words, so both can appear only when any word is enough.
        Check("CheckAnyWords").IsChecked = true;
        await window.Search("foxes quick");
        Assert.Contains("alpha.txt", window.ResultsPanel().Text);
        Assert.Contains("beta.txt", window.ResultsPanel().Text);
        Check("CheckAnyWords").IsChecked = false;

        // Both files contain "river". With the order at index 2, the results are expected to list
        // alpha.txt before beta.txt.
        window.FindControl<ComboBox>("ComboOrderBy")!.SelectedIndex = 2;
        await window.Search("river");
        Assert.True(window.ResultsPanel().Text.IndexOf("alpha.txt") < window.ResultsPanel().Text.IndexOf("beta.txt"));

        // The new file lies in a subfolder. With subfolders switched off, a reload from disk still
        // counts only the two top-level files.
        folder.File(Path.Combine("inner", "gamma.txt"), "river");
        Check("CheckIncludeSubfolders").IsChecked = false;
        await window.Call("LoadFolderAsync", folder.Path, true);
        Assert.Equal(2, ValsaTec.App.dicFiles.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFolderOpenedAgain_LoadsFromTheCache_AndReloadReadsTheDisk()
    {
        var (window, folder) = await LoadedWindow();
        using var _ = folder;
        // The first load reads the disk. The expected status fills the placeholders {0} with the
        // count 2 and {1} with the folder path.
        Assert.Equal(L("AvaloniaStatusLoadedFilesFrom").Replace("{0}", "2").Replace("{1}", folder.Path), window.Status());

        // A second load of the same folder without reload comes from the cache. It keeps the count
        // of 2, and the search below runs on the cached text.
        await window.Call("LoadFolderAsync", folder.Path, false);
        Assert.Equal(SharedLocalizationManager.GetString("AvaloniaStatusLoadedCachedTextFrom", folder.Path), window.Status());
        Assert.Equal(2, ValsaTec.App.dicFiles.Count);
        await window.Search("foxes");
        Assert.Contains("beta.txt", window.ResultsPanel().Text);

        folder.File("gamma.pdf", TestDocuments.Pdf("a new file about foxes"));
        // The reload reads the disk and picks up the added PDF, giving 3 files.
        await window.Call("LoadFolderAsync", folder.Path, true);
        Assert.Equal(3, ValsaTec.App.dicFiles.Count);
        window.Close();

        // The next start opens the text the reload saved, unless a file type was switched off since.
        window = TestApp.OpenMainWindow(keepSettings: true);
        await window.Call("LoadFolderAsync", folder.Path, false);
        Assert.Equal(3, ValsaTec.App.dicFiles.Count);
        // With PDFs switched off in the settings, the plain load no longer takes the cached text.
        // It reads the disk and reports the two text files.
        window.Field<AvaloniaAppSettings>("_appSettings").IncludePdfFiles = false;
        await window.Call("LoadFolderAsync", folder.Path, false);
        Assert.Equal(SharedLocalizationManager.GetString("AvaloniaStatusLoadedFilesFrom", 2, folder.Path), window.Status());
        window.Close();
    }

    [AvaloniaFact]
    public async Task BackForwardHome_AndZoom()
    {
        var (window, folder) = await LoadedWindow();
        using var _ = folder;
        await window.Search("river");
        // Kept so the page shown after Back can be compared with the results page.
        var results = window.ResultsPanel().Text;

        window.Click("BtnHome");
        Assert.Contains("Welcome to TormeRa", window.ResultsPanel().Text);
        window.Click("BtnBack");
        Assert.Equal(results, window.ResultsPanel().Text);
        window.Click("BtnForward");
        Assert.Contains("Welcome to TormeRa", window.ResultsPanel().Text);

        // Each zoom click moves the panel by 10 percent, so one step in and one step out returns
        // to the starting value.
        int zoom = window.ResultsPanel().ZoomPercent;
        window.Click("BtnZoomIn");
        Assert.Equal(zoom + 10, window.ResultsPanel().ZoomPercent);
        window.Click("BtnZoomOut");
        Assert.Equal(zoom, window.ResultsPanel().ZoomPercent);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ExportWithNoResults_Warns()
    {
        // A fresh window has no search results, so export stops at the warning dialog.
        var window = TestApp.OpenMainWindow();
        window.Click("BtnCsvExport");
        Assert.Contains(L("WarningNoSearchResultsForExport"), (await window.Dialog()).Texts());
        window.Close();
    }

    [AvaloniaFact]
    public async Task NewSearchTerms_Find_AndTheLog()
    {
        var (window, folder) = await LoadedWindow();
        using var _ = folder;
        var box = window.FindControl<TextBox>("TextBoxSearchText")!;
        box.Text = "old words";

        // Handlers are called with a null sender. Find selects the whole text of the search box,
        // and New Search then empties it.
        await window.Call("OnFindClick", null, new RoutedEventArgs());
        Assert.Equal("old words", box.SelectedText);
        await window.Call("OnNewSearchClick", null, new RoutedEventArgs());
        Assert.Equal("", box.Text);

        await window.Call("OnViewLogClick", null, new RoutedEventArgs());
        // The log is shown in the context panel. The wait runs the UI thread's work until the
        // expected text appears there.
        await TestApp.WaitUntil(() => window.ContextPanel().Text.Contains("channel=direct"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SelectAll_ThenCopy_PutsTheResultsOnTheClipboard()
    {
        var (window, folder) = await LoadedWindow();
        using var _ = folder;
        await window.Search("river");

        // Copy takes what Select All marked, so the clipboard holds the text of the results page.
        await window.Call("OnSelectAllClick", null, new RoutedEventArgs());
        await window.Call("OnCopyClick", null, new RoutedEventArgs());

        var clipboard = TopLevel.GetTopLevel(window)!.Clipboard!;
        var text = await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(clipboard);
        Assert.Contains("alpha.txt", text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task StopWhileReading_StopsTheLoad()
    {
        using var folder = new TempFolder();
        var pdf = TestDocuments.Pdf("page words");
        // Four hundred PDF files give the load enough work that the Stop click arrives while
        // reading is still under way.
        for (int i = 0; i < 400; i++) folder.File($"doc{i}.pdf", pdf);
        var window = TestApp.OpenMainWindow();

        // The load is started but not awaited, so Stop is pressed while it runs.
        var load = window.Call("LoadFolderAsync", folder.Path, false);
        window.Click("BtnStop");
        await load;

        Assert.Equal(L("AvaloniaStatusReadingFilesStopped"), window.Status());
        Assert.Contains(L("HtmlReadingFilesStopped"), window.ResultsPanel().Text);
        // Reload reads the folder whose reading was stopped.
        window.Click("BtnReload");
        // The folder holds 400 files, yet the expected count is 50, the same cap the free-version
        // loader test checks.
        await TestApp.WaitUntil(() => window.Status() == SharedLocalizationManager.GetString("AvaloniaStatusLoadedFilesFrom", 50, folder.Path));
        window.Close();
    }

    [AvaloniaFact]
    public async Task StopWithNothingRunning_SaysSo_AndExitCloses()
    {
        var window = TestApp.OpenMainWindow();
        window.Click("BtnStop");
        Assert.Equal(L("AvaloniaStatusNothingToStop"), window.Status());

        // Set by the window's Closed event, so the assert shows that the Exit handler really
        // closed the window.
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        await window.Call("OnExitClick", null, new RoutedEventArgs());
        Assert.True(closed);
    }
}
