using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using ValsaTec;

namespace TormeRa.Tests.App;

public class LoadAndSearchTests
{
    private static TempFolder FolderOfDocuments()
    {
        var folder = new TempFolder();
        folder.File("alpha.txt", "The quick brown fox jumps over the lazy dog near the river bank.");
        folder.File("beta.txt", "A lazy afternoon by the river; no foxes here.");
        folder.File("gamma.md", "Nothing to see.");
        return folder;
    }

    private static async Task Search(MainWindow window, string words)
    {
        window.FindControl<TextBox>("TextBoxSearchText")!.Text = words;
        window.FindControl<Button>("BtnSearch")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestApp.WaitUntil(() => !window.Field<bool>("_isSearching") && window.ResultsPanel().Text.Contains("found"));
    }

    [AvaloniaFact]
    public async Task LoadAFolder_SearchTwoWords_AndOpenAFragmentInTheContextPanel()
    {
        using var folder = FolderOfDocuments();
        var window = TestApp.OpenMainWindow();

        await window.Call("LoadFolderAsync", folder.Path, false);
        Assert.Equal(3, ValsaTec.App.dicFiles.Count);

        await Search(window, "lazy river");
        var results = window.ResultsPanel().Text;
        Assert.Contains("alpha.txt", results);
        Assert.Contains("beta.txt", results);
        Assert.DoesNotContain("gamma.md", results);
        Assert.Contains("<span class='searched-word'>lazy</span>", results);

        var link = System.Text.RegularExpressions.Regex.Match(results, "href='(tormera://show[^']+)'").Groups[1].Value;
        await window.Call("HandleHtmlLinkAsync", null, System.Net.WebUtility.HtmlDecode(link));
        Assert.Contains("id='selected-context-fragment'", window.ContextPanel().Text.Replace("\"", "'"));
        window.Close();
    }
}
