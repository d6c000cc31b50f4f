/*
 * Loads a folder of five files, searches it, opens a result fragment in the context panel and
 * checks the highlighting there. It also checks how a Chinese fragment wraps, by reading the
 * private fields of the visible PlainTextResultSurface through reflection.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ValsaTec;

namespace TormeRa.Tests.App;

public class LoadAndSearchTests
{
    [AvaloniaFact]
    public async Task LoadAFolder_SearchTwoWords_AndOpenAFragmentInTheContextPanel()
    {
        using var folder = TestApp.Documents();
        folder.File("gamma.md", "Nothing to see.");
        folder.File("epsilon.txt", "A lazy span of water.");
        folder.File("delta.txt", string.Concat(Enumerable.Repeat("研究人员调查了非洲草原上斑马的迁徙路线以及水源分布对种群数量的影响，并比较了不同季节的结果。", 6)));
        var window = TestApp.OpenMainWindow();
        // Reads a private instance field; the null-forgiving operators make a missing field fail
        // the test at once.
        object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

        await window.Call("LoadFolderAsync", folder.Path, false);
        // The two files of TestApp.Documents plus the three added above.
        Assert.Equal(5, ValsaTec.App.dicFiles.Count);

        await window.Search("lazy river");
        var results = window.ResultsPanel().Text;
        Assert.Contains("alpha.txt", results);
        Assert.Contains("beta.txt", results);
        // gamma.md holds neither word, so it must not be listed.
        Assert.DoesNotContain("gamma.md", results);
        Assert.Contains("<span class='searched-word'>lazy</span>", results);

        // Takes the first fragment link of the page; its href is HTML-encoded there, so it is
        // decoded before being handed to the link handler.
        var link = System.Text.RegularExpressions.Regex.Match(results, "href='(tormera://show[^']+)'").Groups[1].Value;
        await window.Call("HandleHtmlLinkAsync", null, System.Net.WebUtility.HtmlDecode(link));
        // Quotes are made uniform so the check holds for either quote style in the markup.
        Assert.Contains("id='selected-context-fragment'", window.ContextPanel().Text.Replace("\"", "'"));

        // A later word that is also in the inserted tags ("span") leaves the earlier highlight whole.
        await window.Search("lazy span");
        link = System.Text.RegularExpressions.Regex.Match(window.ResultsPanel().Text, "href='(tormera://show[^']+)'").Groups[1].Value;
        await window.Call("HandleHtmlLinkAsync", null, System.Net.WebUtility.HtmlDecode(link));
        Assert.Contains("<span class='searched-word'>lazy</span> <span class='searched-word'>span</span>", window.ContextPanel().Text);
        var context = ((Visual)window.ContextPanel()).GetVisualDescendants().First(v => v.GetType().Name == "PlainTextResultSurface" && v.IsVisible);
        // The wrapped display lines hold the plain text "lazy span", with no markup left inside
        // them.
        Assert.Contains(((Array)Field(context, "_wrappedLines")).Cast<object>(), l => ((string)l.GetType().GetProperty("Text")!.GetValue(l)!).Contains("lazy span"));

        // Each display line of a Chinese fragment, a character a font size wide, fits the panel.
        await window.Search("斑马");
        var surface = ((Visual)window.ResultsPanel()).GetVisualDescendants().First(v => v.GetType().Name == "PlainTextResultSurface" && v.IsVisible);
        var lines = ((Array)Field(surface, "_wrappedLines")).Cast<object>().Select(l => (string)l.GetType().GetProperty("Text")!.GetValue(l)!);
        // Only the Chinese fragment's lines contain this character; the sentence is repeated six
        // times, so the fragment is long enough to need more than one line.
        var chinese = lines.Where(l => l.Contains('的')).ToList();
        Assert.True(chinese.Count > 1);
        // Characters from U+3000 up are counted as one font size wide each; their total width must
        // fit the layout width, and the line is shown when the check fails.
        Assert.All(chinese, l => Assert.True(l.Count(c => c >= '\u3000') * (double)Field(surface, "_fontSize") <= (double)Field(surface, "_layoutWidth"), l));
        window.Close();
    }
}
