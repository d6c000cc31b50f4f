/*
 * Drives ClassSearchText directly. Engine sets its file list and an empty result map, then each
 * test calls SearchSubstrings or SearchText. The tests read back searchResult (path to matched
 * fragments), finalResult (the HTML results page) and wordsArray. Three fixed files with different
 * text, names and dates show each search option by what it adds or removes. The last test parses a
 * link out of the HTML page with TormeRaLink.
 */
using ValsaTec;

namespace TormeRa.Tests.Search;

public class ClassSearchTextTests
{
    /// <summary>
    /// One engine runs several searches in a row; each search replaces the results, which is why an
    /// empty map after a failed search is checked below.
    /// </summary>
    private static ClassSearchText Engine(params FileData[] files) => new()
    {
        dicFiles = files.ToList(),
        searchResult = new Dictionary<string, List<string>>()
    };

    /// <summary>
    /// The years differ so the date order is fixed: Dog 2026, Fox 2025, Named 2024.
    /// </summary>
    private static readonly FileData Fox = new("/docs/fox.txt", "The Quick brown fox. A foxhound sleeps.", new DateTime(2025, 1, 1));
    private static readonly FileData Dog = new("/docs/dog.txt", "A lazy dog; the quick cat.", new DateTime(2026, 1, 1));
    private static readonly FileData Named = new("/docs/quick-notes.txt", "nothing here", new DateTime(2024, 1, 1));

    /// <summary>
    /// Names are sorted so the assertions don't depend on the order in which results are stored.
    /// </summary>
    private static List<string> Found(ClassSearchText engine) => engine.searchResult.Keys.Select(Path.GetFileName).OrderBy(n => n).ToList();

    [Fact]
    public void EachOption_ChangesWhatIsFound()
    {
        var engine = Engine(Fox, Dog, Named);

        // Default options are case-insensitive and search content only; quick-notes.txt has
        // "quick" only in its name, so it is not found.
        engine.SearchSubstrings("quick", new SearchOptions(), false, false);
        Assert.Equal(new[] { "dog.txt", "fox.txt" }, Found(engine));

        engine.SearchSubstrings("Quick", new SearchOptions { CaseSensitive = true }, false, false);
        Assert.Equal(new[] { "fox.txt" }, Found(engine));

        engine.SearchSubstrings("thing", new SearchOptions(), false, false);
        Assert.Equal(new[] { "quick-notes.txt" }, Found(engine));
        // "thing" lies inside "nothing", so it matches as a substring but not as a whole word.
        engine.SearchSubstrings("thing", new SearchOptions { MatchWord = true }, false, false);
        Assert.Empty(engine.searchResult);

        // Each file holds only one of fox and dog: with the third argument false neither file is
        // found, and with it true both are.
        engine.SearchSubstrings("fox dog", new SearchOptions(), false, false);
        Assert.Empty(engine.searchResult);
        engine.SearchSubstrings("fox dog", new SearchOptions(), true, false);
        Assert.Equal(new[] { "dog.txt", "fox.txt" }, Found(engine));

        engine.SearchSubstrings("brown fox", new SearchOptions { ExactPhrase = true }, false, false);
        Assert.Equal(new[] { "fox.txt" }, Found(engine));
        // With ExactPhrase the word order counts, so the reversed words match nothing.
        engine.SearchSubstrings("fox brown", new SearchOptions { ExactPhrase = true }, false, false);
        Assert.Empty(engine.searchResult);

        // With SearchInFileNames, the match comes from the name quick-notes.txt, since its content
        // is "nothing here".
        engine.SearchSubstrings("notes", new SearchOptions { SearchInFileNames = true }, false, false);
        Assert.Equal(new[] { "quick-notes.txt" }, Found(engine));
    }

    [Fact]
    public void FragmentsPerFile_AreCapped_AndHighlightedInThePage()
    {
        // Twelve needles separated by filler, after 400 x's, give more matches than the cap of 3.
        var text = string.Join(" filler text that pads the fragments apart. ", Enumerable.Repeat("needle", 12));
        var engine = Engine(new FileData("/docs/hay.txt", new string('x', 400) + text, DateTime.Now));

        engine.SearchSubstrings("needle", new SearchOptions { ResultsPerFile = 3 }, false, false);

        Assert.Equal(3, engine.searchResult["/docs/hay.txt"].Count);
        Assert.All(engine.searchResult["/docs/hay.txt"], f => Assert.Contains("needle", f));
        Assert.Contains("<span class='searched-word'>needle</span>", engine.finalResult);
        Assert.Equal(new[] { "needle" }, engine.wordsArray);
    }

    [Fact]
    public void OrderBy_DateAndName_AndImportedTermsAreSearched()
    {
        var engine = Engine(Named, Fox, Dog);
        // Finds each name where it stands as element text in the page. With file-name search, the
        // "quick" in quick-notes.txt is wrapped in the highlight span, so the name is searched in
        // that form. Names not found are dropped, and the rest are ordered by position.
        string Order() => string.Join(",", new[] { "fox.txt", "dog.txt", "quick-notes.txt" }
            .Select(n => (n, engine.finalResult.IndexOf(">" + n.Replace("quick", "<span class='searched-word'>quick</span>") + "<", StringComparison.Ordinal)))
            .Where(p => p.Item2 >= 0).OrderBy(p => p.Item2).Select(p => p.n));

        // RankOrder 1 lists these three newest first: 2026, 2025, 2024.
        engine.SearchSubstrings("quick", new SearchOptions { RankOrder = 1, SearchInFileNames = true }, false, false);
        Assert.Equal("dog.txt,fox.txt,quick-notes.txt", Order());
        engine.SearchSubstrings("quick", new SearchOptions { RankOrder = 2, SearchInFileNames = true }, false, false);
        // RankOrder 2 expects the names in sorted order.
        Assert.Equal("dog.txt,fox.txt,quick-notes.txt".Split(',').OrderBy(n => n).Aggregate((a, b) => a + "," + b), Order());

        // No file contains the query text itself. With LoadedKeywords and the last argument true,
        // "lazy dog" finds dog.txt and "foxhound" finds fox.txt.
        engine.SearchSubstrings("Imported search terms", new SearchOptions { LoadedKeywords = new List<string> { "lazy dog", "foxhound" } }, true, true);
        Assert.Equal(new[] { "dog.txt", "fox.txt" }, Found(engine));
    }

    [Fact]
    public void Cancellation_StopsTheSearch()
    {
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before the search starts, so SearchText must throw
        // OperationCanceledException.
        cancel.Cancel();

        Assert.Throws<OperationCanceledException>(() =>
            Engine(Fox).SearchText("fox", false, new SearchOptions(), false, cancel.Token));
    }

    [Fact]
    public void AResultLink_ReadsBackToItsFileAndFragment_WhileWebLinksStayWebLinks()
    {
        // The space and the & in the path check that the link carries the path through unchanged.
        var engine = Engine(new FileData("/docs/a & b.txt", "one needle", DateTime.Now));
        engine.SearchSubstrings("needle", new SearchOptions(), false, false);
        // The href is read as it stands in the HTML attribute, so it is HTML-decoded before
        // parsing.
        var href = System.Net.WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Match(engine.finalResult, "href='(tormera://show[^']+)'").Groups[1].Value);

        Assert.True(TormeRaLink.TryParse(href, out var link));
        Assert.Equal("show", link.Action);
        Assert.Equal("/docs/a & b.txt", link.Target);
        // 0 is the index of the file's first and only fragment.
        Assert.Equal("0", link.FragmentIndex);
        Assert.False(TormeRaLink.TryParse("https://example.org/faq", out _));
        // The pipe-separated form, action|path, is also accepted.
        Assert.True(TormeRaLink.TryParse("open|/docs/a.txt", out var legacy));
        Assert.Equal("/docs/a.txt", legacy.Target);
    }
}
