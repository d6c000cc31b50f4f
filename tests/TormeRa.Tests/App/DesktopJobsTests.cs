/*
 * Drives the main window through the desktop in a headless Avalonia session: a folder picked in
 * the browser, search terms imported from a file, results exported as text and CSV, printing and
 * links handed to the opener, and the 50-file cap of the free version. DesktopStandIns answers the
 * file pickers with the paths each test sets and logs every target passed to xdg-open, which
 * Opened() reads back. The expected texts come from SharedLocalizationManager in the current
 * language.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using TormeRa.Core.Localization;
using ValsaTec;

namespace TormeRa.Tests.App;

/// <summary>Jobs that go through the desktop: file pickers and the desktop's opener.</summary>
public class DesktopJobsTests
{
    private static string L(string key, params object[] args) => SharedLocalizationManager.GetString(key, args);

    [AvaloniaFact]
    public async Task Browse_LoadsThePickedFolder_AndTheRecentFoldersComboOpensItAgain()
    {
        // Each TestApp.Documents folder holds two files, so the status expects a count of 2.
        using var first = TestApp.Documents();
        using var second = TestApp.Documents();
        var window = TestApp.OpenMainWindow();
        using var desktop = new DesktopStandIns(window) { PickedFolder = first.Path };

        window.Click("BtnBrowse");
        // The picker hands the folder over as a URI, which ends with a slash.
        await TestApp.WaitUntil(() => window.Status() == L("AvaloniaStatusLoadedFilesFrom", 2, first.Path + "/"));
        // Loading another folder makes the first one no longer current, so choosing it again in
        // the combo must go through its cache.
        await window.Call("LoadFolderAsync", second.Path, false);

        var combo = window.FindControl<ComboBox>("ComboFolders")!;
        // Finds the entry by its path, since the combo may also list other recent folders.
        combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.Contains(first.Path));
        // The cached-text status shows that the folder was loaded from the cache, with the same
        // trailing slash it was first loaded with.
        await TestApp.WaitUntil(() => window.Status() == L("AvaloniaStatusLoadedCachedTextFrom", first.Path + "/"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ImportedSearchTerms_AreSearched_AndTheResultsExportAsTextAndCsv()
    {
        using var folder = TestApp.Documents();
        using var elsewhere = new TempFolder();
        var window = TestApp.OpenMainWindow();
        // The first line of the CSV is a header, so the two terms below it give the count of 2
        // checked next.
        using var desktop = new DesktopStandIns(window) { PickedFile = elsewhere.File("terms.csv", "Terms\nquick brown\nafternoon\n") };
        await window.Call("LoadFolderAsync", folder.Path, false);

        await window.Call("OnImportClick", null, new RoutedEventArgs());
        // After an import the search box shows a label in place of the terms.
        await TestApp.WaitUntil(() => window.FindControl<TextBox>("TextBoxSearchText")!.Text == L("ImportedKeywordsLabel"));
        Assert.Equal(L("ImportedSearchTermsMessage", 2), window.Status());
        // The status is plain text, with no markup.
        Assert.DoesNotContain("<", window.Status());
        window.Click("BtnSearch");
        await TestApp.WaitUntil(() => window.ResultsPanel().Text.Contains("found"));
        Assert.Contains("alpha.txt", window.ResultsPanel().Text);
        Assert.Contains("beta.txt", window.ResultsPanel().Text);

        desktop.PickedFile = Path.Combine(elsewhere.Path, "results.txt");
        await window.Call("OnExportTextClick", null, new RoutedEventArgs());
        await TestApp.WaitUntil(() => File.Exists(desktop.PickedFile) && File.ReadAllText(desktop.PickedFile).Contains("beta.txt"));
        // The text export drops the highlight markup of the page.
        Assert.DoesNotContain("<span", File.ReadAllText(desktop.PickedFile));

        desktop.PickedFile = Path.Combine(elsewhere.Path, "results.csv");
        await window.Call("OnExportCsvClick", null, new RoutedEventArgs());
        // Three lines: the header and one row for each of the two files found.
        await TestApp.WaitUntil(() => File.Exists(desktop.PickedFile) && File.ReadAllLines(desktop.PickedFile).Length == 3);
        var csv = File.ReadAllLines(desktop.PickedFile);
        Assert.StartsWith("\"" + L("ExportColumnFileName") + "\"", csv[0]);
        Assert.Contains(csv, line => line.Contains("\"alpha.txt\"") && line.Contains("quick brown"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Print_FileAndWebLinks_AndFaq_GoToTheDesktopsOpener()
    {
        using var folder = TestApp.Documents();
        var window = TestApp.OpenMainWindow();
        using var desktop = new DesktopStandIns(window);
        await window.Call("LoadFolderAsync", folder.Path, false);
        await window.Search("river");

        await window.Call("OnPrintClick", null, new RoutedEventArgs());
        // Printing writes the results to a file and hands that file to the opener, so it is the
        // first logged target.
        await TestApp.WaitUntil(() => desktop.Opened().Length == 1);
        Assert.Contains("alpha.txt", File.ReadAllText(desktop.Opened()[0]));

        var file = Path.Combine(folder.Path, "alpha.txt");
        await window.Call("HandleHtmlLinkAsync", null, TormeRaLink.Open(file));
        await window.Call("HandleHtmlLinkAsync", null, "https://example.org/page");
        await window.Call("OnFaqClick", null, new RoutedEventArgs());
        // The file link, the web link and the FAQ page add three targets to the printed file.
        await TestApp.WaitUntil(() => desktop.Opened().Length == 4);
        // Each opener runs on its own, so the order they write down is not fixed.
        Assert.Equal(new[] { file, "https://example.org/page", SharedLocalizationManager.GetTormeRaUrl("/faq") }.Order(), desktop.Opened()[1..].Order());
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFolderOfMoreThanFiftyFiles_ShowsTheFreeVersionNotice()
    {
        using var folder = new TempFolder();
        // 53 files, three over the free version's cap of 50.
        for (int i = 0; i < 53; i++) folder.File($"f{i}.txt", "word");
        var window = TestApp.OpenMainWindow();

        await window.Call("LoadFolderAsync", folder.Path, false);

        Assert.Equal(50, ValsaTec.App.dicFiles.Count);
        Assert.Contains(L("HtmlMaxFilesFreeVersionText"), window.ResultsPanel().Text);
        // The counter shows 50 files read out of 53 and is followed by a line break on the page.
        Assert.Contains(L("AvaloniaFilesCounterProcessed", 50, 53) + "<br>", window.ResultsPanel().Text);
        window.Close();
    }
}
