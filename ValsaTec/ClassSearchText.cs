/*
 * Searches the text of the loaded files, and their names when SearchInFileNames is set, for a set
 * of words, and renders the matching files as an HTML results page. SearchText splits the input
 * into words, builds one regex per word, scans every file in dicFiles, stores the fragments around
 * the hits in searchResult under the file's path and records a FileMatch for ranking.
 * BuildResultHtml then orders those matches by the RankOrder of the last options and writes the
 * links, dates and highlighted fragments into finalResult. IncludeResultPaths can add more paths
 * after a search and rebuild the page. Ordering and highlighting read _lastOptions and wordsArray,
 * so the page always follows the most recent SearchText call.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using ValsaTec;

namespace TormeRa;

/// <summary>
/// The search engine: finds the search words in the text (and, when asked, the names) of the
/// loaded files, keeps the fragments around each hit in searchResult (path → fragments, the
/// program's App.searchResult) and builds finalResult, the HTML page of the results.
/// </summary>
public class ClassSearchText
{
    /// <summary>Characters of text kept on each side of a hit.</summary>
    private const int ContextCharacters = 120;

    /// <summary>
    /// Set by SearchText and IncludeResultPaths; a cancelled search throws before reaching either
    /// assignment, so the previous page stays here.
    /// </summary>
    public string finalResult = "";
    /// <summary>
    /// These start as the App's own list and dictionary, so while App keeps the same objects,
    /// clearing or filling them here changes what the rest of the program reads.
    /// </summary>
    public List<FileData> dicFiles = ValsaTec.App.dicFiles;
    public Dictionary<string, List<string>> searchResult = ValsaTec.App.searchResult;
    /// <summary>
    /// The words of the last search, after splitting, trimming and removing duplicates; Highlight
    /// marks these on the page.
    /// </summary>
    public string[] wordsArray;

    public bool UseDarkFileIcons { get; set; }

    private HtmlLibrary _htmlLibrary;
    /// <summary>
    /// Rebuilt by each search; BuildResultHtml, Order and Highlight read these two fields, so they
    /// must come from the same SearchText call.
    /// </summary>
    private List<FileMatch> _matches = new();
    private SearchOptions _lastOptions = new();

    /// <summary>
    /// Hits is the number of content matches over all words; WordsFound is how many distinct words
    /// occur in the content or the name. Relevance order uses both.
    /// </summary>
    private sealed class FileMatch
    {
        public FileData File;
        public int Hits;
        public int WordsFound;
    }

    /// <summary>The search behind the Search button; it runs to the end once started.</summary>
    public void SearchSubstrings(string searchedWords, SearchOptions searchOptions, bool searchAnyWords, bool areImportedKeywords)
    {
        // With CancellationToken.None this search cannot be cancelled.
        SearchText(searchedWords, areImportedKeywords, searchOptions, searchAnyWords, CancellationToken.None);
    }

    /// <summary>
    /// Finds the words in dicFiles: all of them, or any one with searchAnyWords. Imported search
    /// terms (LoadedKeywords) replace the typed words when areImportedKeywords is set.
    /// </summary>
    public void SearchText(string searchedWords, bool areImportedKeywords, SearchOptions searchOptions, bool searchAnyWords, CancellationToken externalCancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // A null options object is replaced by the defaults, so the later reads of its properties
        // cannot fail.
        searchOptions ??= new SearchOptions();
        _lastOptions = searchOptions;
        wordsArray = SplitWords(searchedWords, areImportedKeywords, searchOptions);
        // Results are cleared before the empty-words check, so an empty search also empties the
        // previous results.
        searchResult.Clear();
        _matches = new List<FileMatch>();
        // With no words, _matches is empty, so the page shows only the trial notice (when set) and
        // "No results found."
        if (wordsArray.Length == 0)
        {
            finalResult = BuildResultHtml(stopwatch.Elapsed);
            return;
        }

        // Each regex is built once and reused for every file.
        var patterns = wordsArray.Select(word => CreatePattern(word, searchOptions)).ToArray();
        // A ResultsPerFile of 0 or less still keeps one fragment per file.
        int resultsPerFile = Math.Max(1, searchOptions.ResultsPerFile);
        // Enumerates a copy, so a change to dicFiles during the loop does not break this
        // enumeration.
        foreach (var file in dicFiles.ToList())
        {
            externalCancellationToken.ThrowIfCancellationRequested();
            var content = file.fileContent ?? string.Empty;
            var name = Path.GetFileName(file.filePath ?? string.Empty);
            var hits = new List<Match>();
            int wordsFound = 0;
            foreach (var pattern in patterns)
            {
                var inContent = pattern.Matches(content);
                // A name match counts the word as found but adds no hits, so a file found only by
                // its name gets an empty fragment list.
                bool inName = searchOptions.SearchInFileNames && pattern.IsMatch(name);
                if (inContent.Count > 0 || inName)
                {
                    wordsFound++;
                    hits.AddRange(inContent);
                }
            }

            // For example, with "lazy river" and a file that holds only "lazy", wordsFound is 1 of
            // 2 patterns: the file is skipped unless searchAnyWords is set.
            if (wordsFound == 0 || (!searchAnyWords && wordsFound < patterns.Length))
            {
                continue;
            }

            searchResult[file.filePath] = CreateFragments(content, hits, resultsPerFile);
            _matches.Add(new FileMatch { File = file, Hits = hits.Count, WordsFound = wordsFound });
        }

        externalCancellationToken.ThrowIfCancellationRequested();
        finalResult = BuildResultHtml(stopwatch.Elapsed);
    }

    /// <summary>
    /// Adds files that the operating system's index found (Spotlight mode) and that the text
    /// search did not list, then rebuilds the page with the whole search time.
    /// </summary>
    public void IncludeResultPaths(IEnumerable<string> filePaths, TimeSpan elapsed)
    {
        // Paths already in searchResult are skipped, so files found by the text search keep their
        // fragments and are not listed twice.
        foreach (var path in filePaths ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(path) || searchResult.ContainsKey(path))
            {
                continue;
            }

            searchResult[path] = new List<string>();
            // Looked up without regard to case; a path missing from dicFiles gets empty text and
            // its last write time, or DateTime.MinValue when the file is gone, which hides the
            // date on the page.
            var file = dicFiles.FirstOrDefault(f => string.Equals(f.filePath, path, StringComparison.OrdinalIgnoreCase))
                       ?? new FileData(path, "", File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue);
            // Hits and WordsFound stay 0, so in relevance order these files come after every text
            // match.
            _matches.Add(new FileMatch { File = file });
        }

        finalResult = BuildResultHtml(elapsed);
    }

    private static string[] SplitWords(string searchedWords, bool areImportedKeywords, SearchOptions options)
    {
        // Imported keywords win only when there is at least one. Otherwise, for example, "Lazy
        // lazy river" splits into three words and, without case sensitivity, Distinct leaves
        // "Lazy" and "river". An exact phrase of only spaces trims to "" and is then dropped.
        IEnumerable<string> words = areImportedKeywords && options.LoadedKeywords is { Count: > 0 }
            ? options.LoadedKeywords
            : options.ExactPhrase
                ? new[] { (searchedWords ?? string.Empty).Trim() }
                : (searchedWords ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        return words.Select(w => w.Trim()).Where(w => w.Length > 0)
            .Distinct(options.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static Regex CreatePattern(string word, SearchOptions options)
    {
        // Runs of white space in a phrase match any white space, so a phrase broken over two
        // lines of the document is still found.
        var pattern = string.Join(@"\s+", word.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));
        // For example, "cat" then matches in "cat-like" but not in "cats" or "cat_1", since
        // letters, digits and underscores may not touch the word.
        if (options.MatchWord)
        {
            pattern = @"(?<![\p{L}\p{N}_])" + pattern + @"(?![\p{L}\p{N}_])";
        }

        var regexOptions = RegexOptions.CultureInvariant | (options.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        return new Regex(pattern, regexOptions);
    }

    /// <summary>The text around the first hits in document order; a hit inside an earlier fragment adds none.</summary>
    private static List<string> CreateFragments(string content, List<Match> hits, int maxFragments)
    {
        var fragments = new List<string>();
        // Starts at -1 so the first hit always gives a fragment.
        int coveredUntil = -1;
        foreach (var hit in hits.OrderBy(h => h.Index))
        {
            // Only the first maxFragments fragments in document order are kept.
            if (fragments.Count >= maxFragments)
            {
                break;
            }

            if (hit.Index < coveredUntil)
            {
                continue;
            }

            var window = TextFragmentWindow.CreateAtPosition(content, hit.Index, hit.Length, ContextCharacters);
            fragments.Add(window.Text);
            // For example, a hit at 500 with FragmentOffset 120 and a fragment 250 characters long
            // gives 630, so later hits before position 630 add no fragment.
            coveredUntil = hit.Index - window.FragmentOffset + window.Text.Length;
        }

        return fragments;
    }

    private IEnumerable<FileMatch> Order(IEnumerable<FileMatch> matches)
    {
        // RankOrder 1 is newest first, 2 is file name A to Z in the current culture; any other
        // value ranks by words found, then by hits.
        return _lastOptions.RankOrder switch
        {
            1 => matches.OrderByDescending(m => m.File.fileDateModified),
            2 => matches.OrderBy(m => Path.GetFileName(m.File.filePath), StringComparer.CurrentCultureIgnoreCase),
            _ => matches.OrderByDescending(m => m.WordsFound).ThenByDescending(m => m.Hits)
        };
    }

    private string BuildResultHtml(TimeSpan elapsed)
    {
        _htmlLibrary ??= new HtmlLibrary();
        var html = new StringBuilder();
        // The trial notice comes before the results and also before "No results found."
        if (_lastOptions.IsFreeVersionLimitReached)
        {
            html.Append(_htmlLibrary.trialSeacrhMessage);
        }

        if (_matches.Count == 0)
        {
            html.Append("No results found.<br><br>");
            return html.ToString();
        }

        // The count uses the current culture's digit grouping; the time always uses a dot and one
        // decimal, so 0.42 seconds shows as "0.4".
        html.Append("<div class='info'><b>")
            .Append(_matches.Count.ToString("N0", CultureInfo.CurrentCulture))
            .Append(_matches.Count == 1 ? "</b> file found in " : "</b> files found in ")
            .Append(elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture))
            .Append(" s.</div><br>");

        foreach (var match in Order(_matches))
        {
            var path = match.File.filePath;
            var folder = Path.GetDirectoryName(path) ?? string.Empty;
            // Paths go into href attributes only after attribute encoding; the visible file name
            // is encoded and highlighted by Highlight.
            html.Append("<table cellspacing=0 cellpadding=0 border=0><tr><td valign='top'><img class='file-icon' src='")
                .Append(FileIcon(path)).Append("'></td><td>")
                .Append("<a href='").Append(HttpUtility.HtmlAttributeEncode(TormeRaLink.Open(path))).Append("'>")
                .Append(Highlight(Path.GetFileName(path))).Append("</a><br>")
                .Append("<a class='file_path_link' href='").Append(HttpUtility.HtmlAttributeEncode(TormeRaLink.Open(folder))).Append("'>")
                .Append(HttpUtility.HtmlEncode(folder)).Append("</a>");
            if (match.File.fileDateModified > DateTime.MinValue)
            {
                html.Append("<span class='file-path'>&nbsp;&nbsp;").Append(match.File.fileDateModified.ToString("g", CultureInfo.CurrentCulture)).Append("</span>");
            }

            html.Append("<br>");
            // A file with no entry in searchResult is shown without fragments.
            var fragments = searchResult.TryGetValue(path, out var list) ? list : new List<string>();
            for (int i = 0; i < fragments.Count; i++)
            {
                // Line breaks become spaces so each fragment stays on one line; the link carries
                // i, the fragment's position in the searchResult list for this path.
                html.Append("<div class='fragment'><img src='").Append(_htmlLibrary.arrow).Append("'> ")
                    .Append("<a class='fragment-link' href='").Append(HttpUtility.HtmlAttributeEncode(TormeRaLink.Show(path, i))).Append("'>")
                    .Append(Highlight(fragments[i].Replace('\r', ' ').Replace('\n', ' '))).Append("</a></div>");
            }

            html.Append("</td></tr></table><br>");
        }

        return html.ToString();
    }

    private string Highlight(string text)
    {
        // The text is encoded first, so the patterns below are built from encoded words: "a&b" is
        // searched as "a&amp;b".
        var html = HttpUtility.HtmlEncode(text ?? string.Empty);
        if (wordsArray == null || wordsArray.Length == 0)
        {
            return html;
        }

        var encodedWords = wordsArray.Select(w => CreatePattern(HttpUtility.HtmlEncode(w), _lastOptions).ToString());
        var pattern = new Regex(string.Join("|", encodedWords.Select(p => "(?:" + p + ")")),
            RegexOptions.CultureInvariant | (_lastOptions.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase));
        // All words are joined in one regex and replaced in one pass, so the inserted span tags
        // are never searched again.
        return pattern.Replace(html, m => "<span class='searched-word'>" + m.Value + "</span>");
    }

    private string FileIcon(string path)
    {
        // The switch below reads _htmlLibrary, which BuildResultHtml creates before it calls this
        // method.
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (UseDarkFileIcons)
        {
            return BootstrapFileTypeIcons.GetFileIcon(extension);
        }

        return extension switch
        {
            "doc" => _htmlLibrary.iconDoc,
            "docx" or "docm" => _htmlLibrary.iconDocx,
            "htm" or "html" or "xhtml" or "mht" or "mhtml" => _htmlLibrary.iconHtml,
            "odt" => _htmlLibrary.iconOdt,
            "ods" => _htmlLibrary.iconOds,
            "pdf" => _htmlLibrary.iconPdf,
            "ppt" => _htmlLibrary.iconPpt,
            "pptx" => _htmlLibrary.iconPptx,
            "xls" => _htmlLibrary.iconXls,
            "xlsx" or "xlsm" => _htmlLibrary.iconXlsx,
            "wps" or "wpt" => _htmlLibrary.iconWps,
            "et" or "ett" => _htmlLibrary.iconEt,
            "dps" or "dpt" => _htmlLibrary.iconDps,
            "ofd" => _htmlLibrary.iconOfd,
            "xmind" => _htmlLibrary.iconXmind,
            "caj" or "kdh" or "nh" => _htmlLibrary.iconCaj,
            "wpd" => _htmlLibrary.iconWpd,
            "eml" or "msg" or "mbox" => _htmlLibrary.iconEml,
            _ => _htmlLibrary.iconTxt
        };
    }
}
