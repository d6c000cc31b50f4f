using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using ValsaTec;

namespace TormeRa.Tests.App;

public class LoadAndSearchTests
{
    [AvaloniaFact]
    public async Task LoadAFolder_SearchTwoWords_AndOpenAFragmentInTheContextPanel()
    {
        using var folder = TestApp.Documents();
        folder.File("gamma.md", "Nothing to see.");
        var window = TestApp.OpenMainWindow();

        await window.Call("LoadFolderAsync", folder.Path, false);
        Assert.Equal(3, ValsaTec.App.dicFiles.Count);

        await window.Search("lazy river");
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
