/*
 * Handles the main window's menu and toolbar commands. These cover history navigation, stopping
 * work, zoom, importing search terms, exporting and printing results, help, the log view,
 * clipboard actions, clearing recent folders and resetting settings. Result text becomes HTML:
 * HighlightSearchWords encodes it, wraps each search word in a span, and converts line breaks.
 * Export and print reuse classSearchText.finalResult. Import and export first check
 * loadingFilesInProgress and _isSearching, so they wait until reading or searching ends. Help uses
 * localized strings when a translation exists, and otherwise splits the built-in help page at its
 * first section anchor into a table of contents and a body.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValsaTec;

public partial class MainWindow : Window
{
    /// <summary>
    /// Encodes the text first, so markup inside file content shows as text (for example "x&lt;y"
    /// becomes "x&amp;lt;y"). It then highlights each distinct non-blank term and turns breaks into
    /// markup last. If wordsArray is null, only encoding and break conversion run.
    /// </summary>
    string HighlightSearchWords(string text)
    {
        var html = System.Web.HttpUtility.HtmlEncode(text ?? string.Empty);
        if (classSearchText.wordsArray == null)
        {
            return PreserveTextBreaks(html);
        }

        // Blank entries are skipped because an empty pattern would match at every position.
        // Distinct drops exact repeats, so the same term is not wrapped twice.
        foreach (var word in classSearchText.wordsArray.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct())
        {
            var encodedWord = System.Web.HttpUtility.HtmlEncode(word);
            // Matching runs on the HTML-encoded text, so each word is encoded the same way before
            // escaping; a term such as "a&b" then matches "a&amp;b". Escaping makes every term a
            // literal, and "$&" reinserts the matched text, so the original casing stays in the
            // output. A match followed by '>' with no '<' between lies inside a span tag added
            // for an earlier word, and is skipped.
            html = Regex.Replace(html, Regex.Escape(encodedWord) + "(?![^<]*>)", "<span class='searched-word'>$&</span>", RegexOptions.IgnoreCase);
        }

        return PreserveTextBreaks(html);
    }

    /// <summary>
    /// Lone CR and CRLF are first turned into LF, so each break gives exactly one &lt;br&gt;:
    /// "a\r\nb" becomes "a&lt;br&gt;b", not two breaks. A tab becomes four non-breaking spaces
    /// because HTML would collapse it. This must run after encoding, since the tags it adds must
    /// not be escaped.
    /// </summary>
    static string PreserveTextBreaks(string html) =>
        html.Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace("\n", "<br>")
            .Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");

    /// <summary>
    /// Empties the log by overwriting it with no text. Any failure is swallowed, as in LogToFile.
    /// </summary>
    protected void ClearLogFile()
    {
        try
        {
            EnsureLogFileAvailable();
            File.WriteAllText(logFile, string.Empty, Encoding.UTF8);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Opens, appends one line and closes the file on each call, so nothing stays buffered between
    /// calls. Errors are ignored, so a failing log cannot break the caller, including the catch
    /// blocks elsewhere in this class that call it.
    /// </summary>
    protected void LogToFile(string logText)
    {
        try
        {
            EnsureLogFileAvailable();
            using var writer = new StreamWriter(new FileStream(logFile, FileMode.Append, FileAccess.Write), Encoding.UTF8);
            writer.WriteLine("{0}", logText);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Does not catch anything itself; ClearLogFile, LogToFile and OnViewLogClick each handle its
    /// exceptions. DisplayLogInContextPanel relies on it so that reading the log does not throw
    /// when no log exists yet.
    /// </summary>
    void EnsureLogFileAvailable()
    {
        var directory = Path.GetDirectoryName(logFile);
        // A bare file name has no directory part, so there is nothing to create.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (!File.Exists(logFile))
        {
            // The using disposes the new handle at once, so the append and read calls that follow
            // can open the file.
            using var file = File.Create(logFile);
        }
    }

    /// <summary>
    /// Reloads the folder selected in the folder combo. With no selection, only a message is shown
    /// and nothing is loaded.
    /// </summary>
    async void OnReloadClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var folderPath = GetComboFolderPath(_comboFolders);
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            await ShowMessage(L("AvaloniaReloadSelectFolderFirst"), L("AvaloniaReloadTitle"));
            return;
        }

        await LoadFolderAsync(folderPath, true);
    }

    /// <summary>
    /// historyCounter indexes historyList. At index 0 there is no earlier entry, so only the button
    /// states are refreshed. From index 2, for example, entry 1 is shown.
    /// </summary>
    void OnBackClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (historyCounter <= 0)
        {
            UpdateHistoryButtons();
            return;
        }

        historyCounter--;
        DisplayHistoryEntry(historyList[historyCounter]);
        UpdateStatus(L("AvaloniaStatusBack"));
    }

    void OnForwardClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Stops at the last index: with three entries and the counter at 2, nothing moves.
        if (historyCounter >= historyList.Count - 1)
        {
            UpdateHistoryButtons();
            return;
        }

        historyCounter++;
        DisplayHistoryEntry(historyList[historyCounter]);
        UpdateStatus(L("AvaloniaStatusForward"));
    }

    void OnHomeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        DisplayHome();
        UpdateStatus(L("AvaloniaStatusHome"));
    }

    /// <summary>
    /// Cancels through the shared token source. The busy flags are not cleared here. When both
    /// flags are set, the status reports file reading.
    /// </summary>
    void OnStopClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (loadingFilesInProgress || _isSearching)
        {
            StopCurrentOperation();
            UpdateStatus(loadingFilesInProgress
                ? L("AvaloniaStatusStoppingFileReading")
                : L("AvaloniaStatusStoppingSearch"));
        }
        else
        {
            UpdateStatus(L("AvaloniaStatusNothingToStop"));
        }
    }

    void StopCurrentOperation()
    {
        // ctSource is null before any operation has started, so this is then a no-op.
        ctSource?.Cancel();
    }

    /// <summary>
    /// Options and File Types open the same preferences dialog and differ only in the argument
    /// passed.
    /// </summary>
    async void OnOptionsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ShowPreferencesDialog(0);
    }

    async void OnFileTypesClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ShowPreferencesDialog(1);
    }

    /// <summary>
    /// Each change to a search option is saved immediately, so settings persist without an explicit
    /// save.
    /// </summary>
    void OnSearchOptionChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SaveSearchSettings();
    }

    void OnOrderByChanged(object? sender, SelectionChangedEventArgs e)
    {
        SaveSearchSettings();
    }

    void OnSearchModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        SaveSearchSettings();
        // Saves first, then reports which search mode is now selected.
        UpdateStatus(IsSpotlightSearchModeSelected()
            ? L("AvaloniaStatusSpotlightMode")
            : L("AvaloniaStatusTormeRaMode"));
    }

    void OnZoomInClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ChangeResultsZoom(SpotlightPdfPreviewPageLimit);
    }

    void OnZoomOutClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ChangeResultsZoom(-SpotlightPdfPreviewPageLimit);
    }

    /// <summary>
    /// Zoom in and out move by the same step in opposite directions. The result is clamped to
    /// 50–200, so a step that would pass 200 stops at 200.
    /// </summary>
    void ChangeResultsZoom(int delta)
    {
        _zoomLevel = Math.Clamp(_zoomLevel + delta, 50, 200);
        ApplyResultsZoom();
    }

    /// <summary>
    /// Either panel may be null before it is built. Whichever exist are given the same zoom.
    /// </summary>
    void ApplyResultsZoom()
    {
        if (_htmlContent != null)
        {
            _htmlContent.ZoomPercent = _zoomLevel;
        }

        if (_contextHtmlContent != null)
        {
            _contextHtmlContent.ZoomPercent = _zoomLevel;
        }
    }

    /// <summary>
    /// Replaces any loaded terms. The true argument makes ReadSearchTermsAsync drop the first line
    /// as a header. The import also turns on the any-words check box and saves settings.
    /// </summary>
    async void OnImportClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!CanImportSearchTerms())
        {
            return;
        }

        var keywords = await PickAndReadSearchTermsAsync(true);
        if (keywords.Count == 0)
        {
            return;
        }

        // An empty import returns earlier, so existing terms are replaced only when at least one
        // new term was read.
        _loadedKeywordsList.Clear();
        _loadedKeywordsList.AddRange(keywords);
        // The search box shows this label instead of the terms. IsImportedKeywordSearchActive
        // compares the box against it.
        SetLoadedKeywordSearchLabel("ImportedKeywordsLabel");
        ChangeHtml(string.Format(L("ImportedSearchTermsMessage"), keywords.Count));
        if (_checkAnyWords != null)
        {
            _checkAnyWords.IsChecked = true;
        }
        SaveSearchSettings();
        UpdateStatus(string.Format(L("ImportedSearchTermsMessage"), keywords.Count));
    }

    /// <summary>
    /// Shared by import and add-terms: neither may change the term list while files load or a
    /// search runs.
    /// </summary>
    bool CanImportSearchTerms()
    {
        if (loadingFilesInProgress || _isSearching)
        {
            RaiseWarning(L("WarningPleaseWaitFilesProcessed"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns an empty list when there is no storage provider, the picker is cancelled, or reading
    /// fails. Read errors are logged and shown. Callers treat an empty list as nothing to do.
    /// </summary>
    async Task<List<string>> PickAndReadSearchTermsAsync(bool replaceExisting)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null)
        {
            return [];
        }

        var storageProvider = topLevel.StorageProvider;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L("ImportSearchTermsTitle"),
            AllowMultiple = false,
            FileTypeFilter = CreateFileTypeChoices(L("ImportCsvFilter"))
        });

        if (files.Count == 0)
        {
            return [];
        }

        try
        {
            return await ReadSearchTermsAsync(files[0], replaceExisting);
        }
        catch (Exception ex)
        {
            LogToFile("Import search terms failed: " + ex);
            await ShowMessage(ex.Message, L("WarningTitle"));
            return [];
        }
    }

    /// <summary>
    /// Reads one term per line, trims it, and skips blank lines. The header is removed after blank
    /// lines are filtered, so the first non-blank line is the one dropped. Lines are not split at
    /// commas. Example: "Term", "", " pear " gives [pear].
    /// </summary>
    static async Task<List<string>> ReadSearchTermsAsync(IStorageFile file, bool removeHeader)
    {
        var keywords = new List<string>();
        using (var stream = await file.OpenReadAsync())
        using (var reader = new StreamReader(stream))
        {
            while (!reader.EndOfStream)
            {
                // ReadLineAsync returns null at the end of the stream; the empty fallback is then
                // filtered out as blank.
                var word = await reader.ReadLineAsync() ?? "";
                if (!string.IsNullOrWhiteSpace(word))
                {
                    keywords.Add(word.Trim());
                }
            }
        }

        if (removeHeader && keywords.Count > 0)
        {
            keywords.RemoveAt(0);
        }

        return keywords;
    }

    void SetLoadedKeywordSearchLabel(string labelKey)
    {
        _loadedKeywordsSearchLabel = L(labelKey);
        if (_textSearchTerms != null)
        {
            _textSearchTerms.Text = _loadedKeywordsSearchLabel;
        }
    }

    /// <summary>
    /// Imported terms apply only while the list is non-empty, a label is set, and the box still
    /// shows exactly that label. Editing the box turns them off without clearing the list.
    /// </summary>
    bool IsImportedKeywordSearchActive()
    {
        return _loadedKeywordsList.Count > 0 &&
               !string.IsNullOrWhiteSpace(_loadedKeywordsSearchLabel) &&
               string.Equals(_textSearchTerms?.Text, _loadedKeywordsSearchLabel, StringComparison.Ordinal);
    }

    /// <summary>
    /// Resets both parts checked by IsImportedKeywordSearchActive, so that check turns false.
    /// </summary>
    void ClearLoadedKeywordSearchState()
    {
        _loadedKeywordsList.Clear();
        _loadedKeywordsSearchLabel = "";
    }

    /// <summary>
    /// Converts the final result HTML to plain text and writes it to the chosen file. A cancelled
    /// picker returns before anything is written. Failures are logged and shown.
    /// </summary>
    async void OnExportTextClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!CanExportSearchResults())
        {
            return;
        }

        var file = await ShowSaveFilePickerAsync("ExportTxtTitle", "ExportTxtFilter", "txt", "tormera-results.txt");
        if (file is null)
        {
            return;
        }

        try
        {
            var text = TormeRa.SearchResultExporter.HtmlToPlainText(classSearchText.finalResult);
            await WriteStorageFileTextAsync(file, text);
            UpdateStatus(L("ExportFinishedMessage"));
            await ShowMessage(L("ExportFinishedMessage"), L("ExportInformationTitle"));
        }
        catch (Exception ex)
        {
            LogToFile("Export to text failed: " + ex);
            await ShowMessage(ex.Message, L("WarningTitle"));
        }
    }

    /// <summary>
    /// Writes a standalone HTML copy of the results to the temp folder and opens it with the
    /// system's handler. The page's own script then asks to print.
    /// </summary>
    async void OnPrintClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!CanExportSearchResults())
        {
            return;
        }

        try
        {
            var path = WritePrintHtmlFile(classSearchText.finalResult);
            if (OpenFileWithProcess(path))
            {
                UpdateStatus(L("AvaloniaPrintOpened"));
            }
        }
        catch (Exception ex)
        {
            LogToFile("Print preparation failed: " + ex);
            await ShowMessage(L("AvaloniaPrintFailed", ex.Message), L("WarningTitle"));
        }
    }

    string WritePrintHtmlFile(string resultHtml)
    {
        // The "N" format gives 32 hex digits with no dashes, so each print gets a new, distinct
        // file name.
        var path = Path.Combine(Path.GetTempPath(), "tormera-print-" + Guid.NewGuid().ToString("N") + ".html");
        var html = BuildPrintHtml(resultHtml);
        // Written as UTF-8 without a byte order mark. The page's meta charset declares the
        // encoding.
        File.WriteAllText(path, html, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// The styles target classes already present in the result HTML, such as the searched-word span
    /// from HighlightSearchWords. The result is inserted unescaped because it is already markup. A
    /// null result gives an empty body.
    /// </summary>
    string BuildPrintHtml(string resultHtml)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'>");
        sb.Append("<title>TormeRa</title>");
        sb.Append("<style>");
        sb.Append("body{font-family:Arial,sans-serif;color:#222;background:#fff;margin:24px;line-height:1.45}");
        sb.Append("a{color:#0645ad;text-decoration:none}");
        sb.Append("table{page-break-inside:avoid;margin-bottom:14px}");
        sb.Append(".searched-word{background:#fff2a8;color:#000;font-weight:bold}");
        sb.Append(".outlined{font-weight:bold}");
        sb.Append(".file-path{color:#666;font-size:12px;word-break:break-all}");
        sb.Append(".file-icon img{max-width:24px;max-height:24px}");
        // Under print media, margins switch to millimetres, links turn black and no-print elements
        // are hidden.
        sb.Append("@media print{body{margin:12mm}.no-print{display:none}a{color:#000;text-decoration:none}}");
        sb.Append("</style>");
        // Calls print 300 ms after the load event. The try/catch inside the page keeps a print
        // failure from raising a script error.
        sb.Append("<script>window.addEventListener('load',function(){setTimeout(function(){try{window.print();}catch(e){}},300);});</script>");
        sb.Append("</head><body>");
        sb.Append(resultHtml ?? string.Empty);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Export and print need the app to be idle and at least one search result. Each failure raises
    /// its own warning and returns false.
    /// </summary>
    bool CanExportSearchResults()
    {
        if (loadingFilesInProgress || _isSearching)
        {
            RaiseWarning(L("WarningPleaseWaitFilesProcessed"));
            return false;
        }

        if (searchResult == null || searchResult.Count == 0)
        {
            RaiseWarning(L("WarningNoSearchResultsForExport"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null when there is no storage provider or the user cancels. The filter string is
    /// parsed by CreateFileTypeChoices.
    /// </summary>
    async Task<IStorageFile?> ShowSaveFilePickerAsync(string titleKey, string filterKey, string defaultExtension, string suggestedFileName)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null)
        {
            return null;
        }

        return await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L(titleKey),
            SuggestedFileName = suggestedFileName,
            DefaultExtension = defaultExtension,
            FileTypeChoices = CreateFileTypeChoices(L(filterKey))
        });
    }

    /// <summary>
    /// Parses a filter of alternating names and patterns separated by '|'. Example:
    /// "CSV|*.csv;*.txt" gives one type named CSV with two patterns. A blank name takes the pattern
    /// text, pairs with no patterns are dropped, and if nothing remains an "All files" choice with
    /// *.* is used.
    /// </summary>
    static IReadOnlyList<FilePickerFileType> CreateFileTypeChoices(string filter)
    {
        var choices = new List<FilePickerFileType>();
        var pieces = (filter ?? string.Empty).Split('|');
        // Requiring i + 1 < Length means a trailing name with no pattern part is ignored.
        for (var i = 0; i + 1 < pieces.Length; i += 2)
        {
            var name = string.IsNullOrWhiteSpace(pieces[i]) ? pieces[i + 1] : pieces[i];
            var patterns = pieces[i + 1]
                .Split([';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(pattern => pattern.Trim())
                .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
                .ToArray();
            if (patterns.Length > 0)
            {
                choices.Add(new FilePickerFileType(name)
                {
                    Patterns = patterns
                });
            }
        }

        if (choices.Count == 0)
        {
            choices.Add(new FilePickerFileType("All files")
            {
                Patterns = ["*.*"]
            });
        }

        return choices;
    }

    /// <summary>
    /// The using declarations dispose in reverse order, so the writer flushes into the stream
    /// before the stream closes. Text is written as UTF-8 without a byte order mark.
    /// </summary>
    static async Task WriteStorageFileTextAsync(IStorageFile file, string text)
    {
        using var stream = await file.OpenWriteAsync();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        await writer.WriteAsync(text ?? string.Empty);
    }

    /// <summary>
    /// When app store distribution is enabled, this shows the upgrade dialog instead of the license
    /// dialog.
    /// </summary>
    async void OnLicenseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (AppStoreDistribution.IsEnabled)
        {
            await ShowAppStoreUpgradeDialogAsync();
            return;
        }

        await ShowLicenseDialog();
    }

    void OnHelpClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        LoadHelpPage();
        UpdateStatus(L("AvaloniaStatusHelp"));
    }

    /// <summary>
    /// Puts the table of contents in the results panel and the help body in the context panel. It
    /// clears the context file path and pending scroll, and hides the file header. The flag it sets
    /// lets ScrollHelpToSection scroll in place next time. An optional section id is passed through
    /// for scrolling.
    /// </summary>
    void LoadHelpPage(string scrollToSectionId = "")
    {
        ChangeHelpHtml(BuildHelpTocHtml());
        _currentContextFilePath = "";
        _pendingContextScrollElementId = "";
        _helpPageLoadedInContext = true;
        if (_contextHeader != null)
        {
            _contextHeader.IsVisible = false;
        }
        if (_contextTitle != null)
        {
            _contextTitle.Text = "";
        }
        ChangeHelpContextHtml(BuildHelpContentHtml(), scrollToSectionId);
        UpdateStatus(L("AvaloniaStatusHelp"));
    }

    /// <summary>
    /// If the context panel holds something else, such as the log, help is reloaded with the
    /// section to scroll to. Otherwise it scrolls in place and stores the section in the current
    /// history entry.
    /// </summary>
    void ScrollHelpToSection(string sectionId)
    {
        if (string.IsNullOrWhiteSpace(sectionId))
        {
            return;
        }

        if (!_helpPageLoadedInContext)
        {
            LoadHelpPage(sectionId);
            return;
        }

        if (_contextHtmlContent != null)
        {
            _contextHtmlContent.ScrollToElement(sectionId);
        }
        UpdateCurrentHistoryContext(sectionId);
        UpdateStatus(L("AvaloniaStatusHelp"));
    }

    /// <summary>
    /// Chooses a key by platform. A lookup result equal to its key is treated as having no
    /// translation, and then the built-in page is used. Linux without the Mac UI also gets the
    /// compact layout.
    /// </summary>
    string BuildHelpTocHtml()
    {
        var tocKey = PlatformProfile.UseMacUi
            ? "HelpPageMacTocHtml"
            : OperatingSystem.IsLinux() ? "HelpPageLinuxTocHtml" : "HelpPageTocHtml";
        var localizedToc = L(tocKey);
        if (!string.Equals(localizedToc, tocKey, StringComparison.Ordinal))
        {
            var convertedToc = ConvertHelpTocLinks(localizedToc);
            return OperatingSystem.IsLinux() && !PlatformProfile.UseMacUi
                ? CompactLinuxHelpTocHtml(convertedToc)
                : convertedToc;
        }

        var helpPage = helpLibrary?.helpPage ?? "";
        var contentStart = FindHelpContentStart(helpPage);
        // With no anchor (-1) or an anchor at position 0, the whole page is used as the table of
        // contents.
        var toc = contentStart > 0 ? helpPage.Substring(0, contentStart) : helpPage;
        toc = ConvertHelpTocLinks(toc);
        return OperatingSystem.IsLinux() && !PlatformProfile.UseMacUi
            ? CompactLinuxHelpTocHtml(toc)
            : toc;
    }

    /// <summary>
    /// Uses the built-in body after the first section anchor unless a localized page exists. A
    /// localized page gets its image placeholders filled from that body.
    /// </summary>
    string BuildHelpContentHtml()
    {
        var helpPage = helpLibrary?.helpPage ?? "";
        var contentStart = FindHelpContentStart(helpPage);
        var defaultContent = contentStart > 0 ? helpPage.Substring(contentStart) : helpPage;
        var localizedKey = PlatformProfile.UseMacUi
            ? "HelpPageMacHtml"
            : OperatingSystem.IsLinux() ? "HelpPageLinuxHtml" : "HelpPageHtml";
        var localizedPage = L(localizedKey);
        if (!string.Equals(localizedPage, localizedKey, StringComparison.Ordinal))
        {
            return AddHelpImages(localizedPage, defaultContent);
        }

        return defaultContent;
    }

    /// <summary>
    /// Removes a &lt;br&gt; that directly follows a link, for example "&lt;/a&gt; &lt;br/&gt;"
    /// becomes "&lt;/a&gt;". It then makes toc and toc-2 links block elements, so spacing and
    /// indent come from styles.
    /// </summary>
    static string CompactLinuxHelpTocHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return html;
        }

        html = Regex.Replace(
            html,
            @"</a>\s*<br\s*/?>",
            "</a>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        html = AddOrReplaceAnchorStyle(html, "toc", "display:block;margin:0 0 10px 0;line-height:18px;");
        html = AddOrReplaceAnchorStyle(html, "toc-2", "display:block;margin:0 0 8px 25px;line-height:18px;");
        return html;
    }

    /// <summary>
    /// Matches &lt;a tags whose class attribute equals the class exactly. The backreference
    /// requires the closing quote right after the name, so "toc" does not match class='toc-2'. Any
    /// existing style attribute is removed and the new one appended.
    /// </summary>
    static string AddOrReplaceAnchorStyle(string html, string cssClass, string style)
    {
        return Regex.Replace(
            html,
            @"<a\b(?=[^>]*\bclass\s*=\s*(['""])" + Regex.Escape(cssClass) + @"\1)([^>]*)>",
            match =>
            {
                var rest = Regex.Replace(
                    match.Groups[2].Value,
                    @"\sstyle\s*=\s*(['""]).*?\1",
                    "",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                return "<a" + rest + " style='" + style + "'>";
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Replaces {{HelpImageN}} placeholders. On Linux without the Mac UI, each becomes a bundled
    /// asset image, or nothing if the asset is missing. Elsewhere the Nth embedded image of the
    /// default page is used (1-based): {{HelpImage2}} takes the second. A number out of range
    /// leaves the placeholder.
    /// </summary>
    static string AddHelpImages(string localizedPage, string defaultHelpPage)
    {
        if (string.IsNullOrEmpty(localizedPage) || localizedPage.IndexOf("{{HelpImage", StringComparison.Ordinal) < 0)
        {
            return localizedPage;
        }

        var images = Regex.Matches(defaultHelpPage, "<img src='data:image/png;base64,[^']+' class='help'>");
        return Regex.Replace(
            localizedPage,
            @"\{\{HelpImage(\d+)\}\}",
            match =>
            {
                // Digits too large for an int fail to parse, and the placeholder is kept.
                if (!int.TryParse(match.Groups[1].Value, out var imageNumber))
                {
                    return match.Value;
                }

                if (OperatingSystem.IsLinux() && !PlatformProfile.UseMacUi)
                {
                    var linuxImageUri = $"avares://TormeRa/Assets/Help/Linux/help_{imageNumber}.png";
                    return Avalonia.Platform.AssetLoader.Exists(new Uri(linuxImageUri))
                        ? "<img src='" + linuxImageUri + "' class='help'>"
                        : "";
                }

                return imageNumber > 0 && imageNumber <= images.Count
                    ? images[imageNumber - 1].Value
                    : match.Value;
            });
    }

    /// <summary>
    /// Returns -1 for an empty page. Otherwise it returns the case-insensitive index of the first
    /// section anchor, or -1 if that anchor is absent.
    /// </summary>
    static int FindHelpContentStart(string helpPage)
    {
        if (string.IsNullOrEmpty(helpPage))
        {
            return -1;
        }

        return helpPage.IndexOf("<a id=\"section1\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rewrites each inline-script scroll link into an application command link carrying the same
    /// element id. Links in any other form are left unchanged.
    /// </summary>
    static string ConvertHelpTocLinks(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return html;
        }

        return Regex.Replace(
            html,
            @"href='javascript:void\(0\)'\s+onclick=""document\.getElementById\('([^']+)'\)\.scrollIntoView\(true\)""",
            match => $"href='{TormeRaLink.Command("helpsection", match.Groups[1].Value)}'",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    void OnNewSearchClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Imported terms are dropped with the typed words, so the next search starts empty.
        ClearLoadedKeywordSearchState();
        if (_textSearchTerms != null)
        {
            _textSearchTerms.Text = "";
            _textSearchTerms.Focus();
        }
    }

    /// <summary>
    /// Appends to the loaded terms instead of replacing them. The false argument keeps the first
    /// line, since no header is removed. Duplicates already in the list are not filtered.
    /// </summary>
    async void OnAddTermsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!CanImportSearchTerms())
        {
            return;
        }

        var keywords = await PickAndReadSearchTermsAsync(false);
        if (keywords.Count == 0)
        {
            return;
        }

        _loadedKeywordsList.AddRange(keywords);
        SetLoadedKeywordSearchLabel("AddedKeywordsLabel");
        ChangeHtml(string.Format(L("AddedSearchTermsMessage"), keywords.Count));
        if (_checkAnyWords != null)
        {
            _checkAnyWords.IsChecked = true;
        }
        SaveSearchSettings();
        UpdateStatus(string.Format(L("AddedSearchTermsMessage"), keywords.Count));
    }

    void OnExitClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    void OnCutClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The result and context panels are read-only, so only the search box gives up text.
        _textSearchTerms?.Cut();
    }

    /// <summary>
    /// Tries the context panel first, then the results panel. Only panels that support selection
    /// and have one are copied. Handled is set only when a copy happened, so otherwise normal
    /// handling continues.
    /// </summary>
    void OnCopyClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TryCopySelectableText(_contextHtmlContent) || TryCopySelectableText(_htmlContent))
        {
            e.Handled = true;
        }
    }

    void OnPasteClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _textSearchTerms?.Paste();
    }

    /// <summary>
    /// Same order as copy; the first panel whose select-all succeeds stops the search.
    /// </summary>
    void OnSelectAllClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TrySelectAllSelectableText(_contextHtmlContent) || TrySelectAllSelectableText(_htmlContent))
        {
            e.Handled = true;
        }
    }

    static bool TryCopySelectableText(ITormeRaHtmlPanel? panel)
    {
        return panel is ITormeRaSelectableTextPanel selectable && selectable.HasSelection && selectable.CopySelectionToClipboard();
    }

    static bool TrySelectAllSelectableText(ITormeRaHtmlPanel? panel)
    {
        return panel is ITormeRaSelectableTextPanel selectable && selectable.SelectAllText();
    }

    async void OnFindClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Finding starts in the search box, with its words selected so typing replaces them.
        _textSearchTerms?.Focus();
        _textSearchTerms?.SelectAll();
    }

    async void OnViewLogClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            DisplayLogInContextPanel();
        }
        catch (Exception ex)
        {
            LogToFile("Could not open log file: " + ex.Message);
            await ShowMessage(L("AvaloniaLogFileOpenFailed", ex.Message), L("WarningTitle"));
            UpdateStatus(L("AvaloniaLogFileOpenFailed", ex.Message));
        }
    }

    /// <summary>
    /// Shows the whole log in the context panel. The title is the menu text with underscores, which
    /// Avalonia uses as access-key markers, removed. Pointing the context path at the log and
    /// clearing the help flag makes a later help-section link reload help. An empty log shows a
    /// localized note.
    /// </summary>
    void DisplayLogInContextPanel()
    {
        EnsureLogFileAvailable();
        var log = File.ReadAllText(logFile, Encoding.UTF8);
        var title = L("AvaloniaTormeRaLogMenu").Replace("_", "").Trim();
        _helpPageLoadedInContext = false;
        _pendingContextScrollElementId = "";
        _currentContextFilePath = logFile;
        if (_contextHeader != null)
        {
            _contextHeader.IsVisible = true;
        }
        if (_contextTitle != null)
        {
            _contextTitle.Text = title;
        }

        var sb = new StringBuilder();
        sb.Append("<div class='title' style='font-size:18px; margin-bottom:8px;'>");
        sb.Append(System.Web.HttpUtility.HtmlEncode(title));
        sb.Append("</div>");
        sb.Append("<div class='file-path' style='margin-bottom:18px; word-break:break-all;'>");
        sb.Append(System.Web.HttpUtility.HtmlEncode(logFile));
        sb.Append("</div>");
        sb.Append("<div class='fragment-text' style='font-family:Consolas, Menlo, monospace; font-size:13px; line-height:1.45;'>");
        sb.Append(string.IsNullOrEmpty(log)
            ? System.Web.HttpUtility.HtmlEncode(L("AvaloniaLogFileEmpty"))
            : PreserveTextBreaks(System.Web.HttpUtility.HtmlEncode(log)));
        sb.Append("</div>");
        ChangeContextHtml(sb.ToString(), "");
        UpdateStatus(L("AvaloniaLogFileOpened"));
    }

    /// <summary>
    /// After confirmation, stops running work and deletes folder cache files. It then clears and
    /// saves the recent-folder list, and releases any held security-scoped access. Finally it
    /// resets all loaded files, results and flags back to the home view.
    /// </summary>
    async void OnClearRecentClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await ConfirmClearRecentFolders())
        {
            return;
        }

        StopCurrentOperation();
        DeleteAllFolderCacheFiles();
        _settingsService.ClearRecentFolders(_appSettings);
        _settingsService.Save(_appSettings);
        _activeSecurityScopedFolder?.Dispose();
        _activeSecurityScopedFolder = null;
        _activeNativeSecurityScopedAccess?.Dispose();
        _activeNativeSecurityScopedAccess = null;
        _pendingSecurityScopedBookmarks.Clear();
        LoadRecentFolders();
        // The combo selection is cleared only while _updatingFolderSelection is true, and the flag
        // is reset right after.
        _updatingFolderSelection = true;
        if (_comboFolders != null)
        {
            _comboFolders.SelectedIndex = -1;
            _comboFolders.SelectedItem = null;
        }
        _updatingFolderSelection = false;

        // Loaded files, results and folder ids are cleared too, so nothing from the removed
        // folders stays searchable.
        App.dicFiles.Clear();
        App.searchResult.Clear();
        classSearchText.searchResult.Clear();
        classSearchText.finalResult = "";
        dicReadFoldersIds.Clear();
        fileLoader.filesCount = 0;
        fileLoader.SetCachedFilesLoadedCount(0);
        selectedFolderPath = "";
        folderIsChosen = false;
        loadingFilesInProgress = false;
        _isSearching = false;
        HideProgressUi();
        ClearContextPanel();
        DisplayHome();
        UpdateStatus(L("AvaloniaStatusRecentFoldersCleared"));
    }

    async Task<bool> ConfirmClearRecentFolders()
    {
        return await ShowConfirmationDialog(
            L("DialogClearRecentFoldersMessage"),
            L("DialogClearRecentFoldersTitle"),
            null);
    }

    /// <summary>
    /// Deletes only .txt files in the cache directory whose name is all digits. Other files are
    /// left alone. A failure on one file is logged and the loop goes on.
    /// </summary>
    void DeleteAllFolderCacheFiles()
    {
        if (string.IsNullOrWhiteSpace(_cacheDirectory) || !Directory.Exists(_cacheDirectory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(_cacheDirectory, "*.txt"))
        {
            var cacheKey = Path.GetFileNameWithoutExtension(file);
            if (!IsFolderCacheFileName(cacheKey))
            {
                continue;
            }

            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                LogToFile("Error deleting folder cache file " + file + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// "12345" qualifies; "123a" and an empty name do not.
    /// </summary>
    static bool IsFolderCacheFileName(string cacheKey)
    {
        return !string.IsNullOrWhiteSpace(cacheKey) && cacheKey.All(char.IsDigit);
    }

    /// <summary>
    /// Resets the application settings only after the user confirms.
    /// </summary>
    async void OnResetClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await ShowConfirmationDialog(
            L("AvaloniaResetSettingsMessage"),
            L("AvaloniaResetSettingsTitle"),
            L("AvaloniaResetButton")))
        {
            return;
        }

        await ResetApplicationSettingsAsync();
    }
}
