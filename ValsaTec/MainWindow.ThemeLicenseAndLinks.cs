/*
 * Applies the main window's light or dark theme to menus, inputs and toolbar icons, settles the
 * license state, runs the indexed search through the Spotlight provider, builds the home page HTML
 * and acts on clicked links. In dark mode, toolbar buttons get a "dark" style class and icons
 * recoloured pixel by pixel. InitializeLicenseState passes its result to ApplyLicenseState; the
 * appLicense flag it sets later caps indexed search results and decides whether the home page
 * shows an upgrade link. Clicked links go through HandleHtmlLinkAsync, which runs app commands or
 * hands URIs and paths to OpenFileWithProcess, which picks a per-platform opener process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Devolutions.AvaloniaTheme.MacOS;
using DiagnosticsProcess = System.Diagnostics.Process;
using TormeRa;
using TormeRa.Core.Localization;
using TormeRa.Licensing;

namespace ValsaTec;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gives a combo box the shared input colours and a 1-pixel border. A null control is a no-op,
    /// so callers can pass controls that may not have been created.
    /// </summary>
    private static void ApplyMainInputTheme(ComboBox? control, IBrush background, IBrush border, IBrush foreground)
    {
        if (control == null)
        {
            return;
        }

        control.Background = background;
        control.Foreground = foreground;
        control.BorderBrush = border;
        control.BorderThickness = new Thickness(1);
    }

    private void ApplyTopMenuTextTheme(bool dark)
    {
        // Dark mode takes its text colour from the palette, while light mode uses a fixed dark
        // grey.
        IBrush foreground = dark
            ? TormeRaThemePalette.Brush(TormeRaThemePalette.DarkMenuText)
            : TormeRaThemePalette.Brush("#2A2A2A");

        // Menus that were never found stay null in this array and are skipped below.
        MenuItem?[] menus = [_menuTormeRa, _menuFile, _menuEdit, _menuView, _menuTools, _menuOptions, _menuHelpTop];
        foreach (MenuItem? menu in menus)
        {
            if (menu != null)
            {
                menu.Foreground = foreground;
            }
        }
    }

    private void ApplyThemedToolbarIcons(bool dark)
    {
        // On Linux this returns before anything else, so toolbar buttons keep both their style
        // classes and their current icons whatever the theme.
        if (OperatingSystem.IsLinux())
        {
            return;
        }

        ApplyToolbarButtonDarkClass(dark);

        // Every icon is 24 pixels square except export at 22 and license at 20; the size is set on
        // the Image each time the theme changes.
        SetThemedToolbarIcon(_btnBack, "back", dark, 24);
        SetThemedToolbarIcon(_btnForward, "forward", dark, 24);
        SetThemedToolbarIcon(_btnHome, "home", dark, 24);
        SetThemedToolbarIcon(_btnStop, "stop", dark, 24);
        SetThemedToolbarIcon(_btnReloadToolbar, "reload", dark, 24);
        SetThemedToolbarIcon(_btnOptions, "preferences", dark, 24);
        SetThemedToolbarIcon(_btnFileTypes, "file-types", dark, 24);
        SetThemedToolbarIcon(_btnZoomIn, "zoom-in", dark, 24);
        SetThemedToolbarIcon(_btnZoomOut, "zoom-out", dark, 24);
        SetThemedToolbarIcon(_btnImport, "import", dark, 24);
        SetThemedToolbarIcon(_btnExport, "export", dark, 22);
        SetThemedToolbarIcon(_btnCsvExport, "csv-export", dark, 24);
        SetThemedToolbarIcon(_btnPrint, "print", dark, 24);
        SetThemedToolbarIcon(_btnLicenseToolbar, "license", dark, 20);
        SetThemedToolbarIcon(_btnHelpToolbar, "help", dark, 24);
    }

    private void ApplyToolbarButtonDarkClass(bool dark)
    {
        // Keeps the "dark" style class in step with the theme on every toolbar button that exists,
        // so styles keyed to that class switch along with the icons.
        foreach (Button? button in new[] { _btnBack, _btnForward, _btnHome, _btnStop, _btnReloadToolbar, _btnOptions, _btnFileTypes, _btnZoomIn, _btnZoomOut, _btnImport, _btnExport, _btnCsvExport, _btnPrint, _btnLicenseToolbar, _btnHelpToolbar })
        {
            if (button == null)
            {
                continue;
            }

            if (dark)
            {
                // Checked first so that repeated dark-theme calls add the class at most once;
                // Remove in the light branch is a no-op when the class is absent.
                if (!button.Classes.Contains("dark"))
                {
                    button.Classes.Add("dark");
                }
            }
            else
            {
                button.Classes.Remove("dark");
            }
        }
    }

    /// <summary>
    /// Does nothing unless the button exists and its content is an Image. The PNG is loaded from
    /// the app's SFSymbols assets by name; dark mode recolours it, and light mode uses it
    /// unchanged.
    /// </summary>
    private static void SetThemedToolbarIcon(Button button, string iconName, bool dark, double size = 24)
    {
        if (button?.Content is not Image image)
        {
            return;
        }

        image.Width = size;
        image.Height = size;

        using Stream assetStream = AssetLoader.Open(new Uri($"avares://TormeRa/Assets/SFSymbols/{iconName}.png"));
        // Both branches read the whole stream before the using declaration disposes it when the
        // method returns.
        image.Source = dark
            ? CreateTintedToolbarBitmap(assetStream, TormeRaThemePalette.DarkToolbarIcon)
            : new Bitmap(assetStream);
    }

    /// <summary>
    /// Builds a new bitmap of the same size and DPI in which every visible pixel takes the given
    /// colour and only the source alpha survives, so the icon's shape and soft edges stay while its
    /// colour changes. The caller owns the returned bitmap; the decoded source is disposed here.
    /// </summary>
    private static Bitmap CreateTintedToolbarBitmap(Stream sourceStream, string colorHex)
    {
        using Bitmap source = new(sourceStream);
        // Bgra8888 with premultiplied alpha means each pixel is four bytes in blue, green, red,
        // alpha order, and colour bytes must already be scaled by alpha.
        WriteableBitmap target = new(source.PixelSize, source.Dpi, PixelFormats.Bgra8888, AlphaFormat.Premul);

        using (ILockedFramebuffer framebuffer = target.Lock())
        {
            // Copies the source into the target, converted to the framebuffer's premultiplied
            // format. The loop reads alpha from this buffer, so the copy has to come first.
            source.CopyPixels(framebuffer);

            // Rows can be padded, so offsets use RowBytes rather than width times four.
            int stride = framebuffer.RowBytes;
            int byteCount = stride * framebuffer.Size.Height;
            byte[] pixels = new byte[byteCount];
            // The pixels are copied into a managed array, edited there, and copied back before the
            // lock is released.
            System.Runtime.InteropServices.Marshal.Copy(framebuffer.Address, pixels, 0, byteCount);

            (byte red, byte green, byte blue) = ParseHexColor(colorHex);

            for (int y = 0; y < framebuffer.Size.Height; y++)
            {
                // Example: with RowBytes 96, the pixel at x = 3, y = 2 starts at byte 2 * 96 + 3 *
                // 4 = 204, and its alpha is byte 207.
                int row = y * framebuffer.RowBytes;
                for (int x = 0; x < framebuffer.Size.Width; x++)
                {
                    int offset = row + x * 4;
                    byte alpha = pixels[offset + 3];
                    if (alpha == 0)
                    {
                        continue; // keep fully transparent pixels as-is
                    }

                    // The tint colour is written in BGR order and premultiplied by the pixel's own
                    // alpha to match the framebuffer format.
                    pixels[offset + 0] = Premultiply(blue, alpha);
                    pixels[offset + 1] = Premultiply(green, alpha);
                    pixels[offset + 2] = Premultiply(red, alpha);
                    // Alpha retained as-is for anti-aliased edges.
                }
            }

            // Writes the edited pixels back while the framebuffer is still locked; changes left
            // only in the managed array would be lost.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, framebuffer.Address, byteCount);
        }

        return target;
    }

    /// <summary>
    /// Expects at least six hex digits after any leading '#' characters; extra digits are ignored.
    /// Fewer digits make Substring throw, and non-hex text makes byte.Parse throw. Example:
    /// "#1A2B3C" gives (26, 43, 60).
    /// </summary>
    private static (byte red, byte green, byte blue) ParseHexColor(string colorHex)
    {
        string colorValue = colorHex.TrimStart('#');
        byte red = byte.Parse(colorValue.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        byte green = byte.Parse(colorValue.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        byte blue = byte.Parse(colorValue.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return (red, green, blue);
    }

    /// <summary>
    /// Integer division truncates. Example: channel 200 at alpha 128 gives 25600 / 255 = 100.
    /// </summary>
    private static byte Premultiply(byte channel, byte alpha)
    {
        return (byte)((channel * alpha) / 255);
    }

    private void InitializeLicenseState()
    {
        // App Store builds begin in the unlicensed state and ask for the store entitlement without
        // awaiting it, so a later refresh may switch to the full version.
        if (AppStoreDistribution.IsEnabled)
        {
            _storedLicense = new StoredLicense();
            _trialEvaluation = new DisabledTrialEvaluator().Evaluate(hasValidPaidLicense: false);
            ApplyLicenseState(isFullVersion: false);
            RefreshAppStoreProEntitlementAsync(showErrors: false, refreshHome: true);
            return;
        }

        // A missing license service or a null load both fall back to an empty StoredLicense.
        _storedLicense = _licenseService?.LoadStoredLicense() ?? new StoredLicense();

        // Validation uses the activation URL, the platform code and the version string. The result
        // counts only as a literal true, so a null service means no paid license.
        bool hasValidPaidLicense = _licenseService?.HasValidPaidLicense(
            _storedLicense,
            GetLicenseActivationUrl(),
            GetLicenseActivationOs(),
            "7.5") == true;

        if (hasValidPaidLicense)
        {
            // After a successful check the stored license is read again, keeping the earlier copy
            // if that read returns null.
            _storedLicense = _licenseService?.LoadStoredLicense() ?? _storedLicense;
        }

        _trialEvaluation = new DisabledTrialEvaluator().Evaluate(hasValidPaidLicense);

        // Only LicensedPro mode counts as the full version; every other evaluation mode applies
        // the free state.
        ApplyLicenseState(isFullVersion: _trialEvaluation.Mode == ApplicationMode.LicensedPro);
    }

    /// <summary>
    /// A non-empty value in the environment setting always wins. Otherwise the regional endpoint is
    /// chosen when the build is a China or reseller build, or when the UI language is zh-CN.
    /// </summary>
    private string GetLicenseActivationUrl()
    {
        // The setting points activation at another server, such as the stand-in on this machine.
        if (Environment.GetEnvironmentVariable(Constants.LicenseActivationUrlSetting) is { Length: > 0 } activationUrl)
        {
            return activationUrl;
        }

        return Constants.IsChinaBuild || Constants.IsResellerBuild || IsChineseLanguage()
            ? "https://activation-cn.example/sec_832/sec_process.php"
            : "https://activation.example/sec_832/sec_process.php";
    }

    private static bool IsChineseLanguage()
    {
        // Compares case-insensitively, so "zh-cn" also selects the regional endpoint.
        return string.Equals(SharedLocalizationManager.CurrentLanguageCode, "zh-CN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Platform code sent with activation: macOS gives 2, Linux 3, and every other platform 1.
    /// </summary>
    private static int GetLicenseActivationOs()
    {
        if (OperatingSystem.IsMacOS())
        {
            return 2;
        }

        if (OperatingSystem.IsLinux())
        {
            return 3;
        }

        return 1;
    }

    private void ApplyLicenseState(bool isFullVersion)
    {
        // appLicense is 1 for the full version and 0 otherwise. In this file it sets the indexed
        // search cap and decides whether DisplayHome shows the upgrade link.
        appLicense = isFullVersion ? 1 : 0;
        fileLoader.ApplyLicenseState(isFullVersion);
        // The title template differs by license, and both templates receive the current app
        // version.
        Title = isFullVersion ? L("AppTitle", GetCurrentAppVersion()) : L("AppTitleFreeVersion", GetCurrentAppVersion());
    }

    /// <summary>
    /// Callable from any thread. Off the UI thread, the call is posted back to itself and runs
    /// again on the UI thread, where it sets the text if the status label exists.
    /// </summary>
    private void UpdateStatus(string message)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            if (_statusText != null)
            {
                _statusText.Text = message;
            }
        }
        else
        {
            Dispatcher.UIThread.Post(() => UpdateStatus(message));
        }
    }

    private void OnSearchTextKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys other than Enter are left unhandled and reach the text box as usual.
        if (e.Key == Key.Enter)
        {
            // Handled here, so the default Search button does not start the same search again.
            e.Handled = true;
            OnSearchClick(sender, e);
        }
    }

    /// <summary>
    /// Awaited inside async void so the caller continues without waiting for the dialog to close.
    /// </summary>
    private async void RaiseWarning(string message)
    {
        await ShowMessage(message, L("WarningTitle"));
    }

    private async Task RunSpotlightSearchAsync(
        string searchedWords,
        bool areImportedKeywords,
        SearchOptions searchOptions,
        bool searchAnyWords,
        CancellationToken cancellationToken)
    {
        // Throws rather than falling back, so callers have to handle a missing indexed search
        // provider.
        if (!_spotlightSearchProvider.IsAvailable)
        {
            throw new InvalidOperationException(L("AvaloniaSpotlightUnavailable"));
        }

        string indexedSearchText = BuildIndexedSearchText(searchedWords, areImportedKeywords);
        // Exact-phrase matching is turned off for imported keywords, since they arrive as a list
        // joined by spaces. The app-data folder is always excluded from the index query.
        var request = new IndexedSearchRequest
        {
            FolderPath = selectedFolderPath,
            SearchText = indexedSearchText,
            CaseSensitive = searchOptions.CaseSensitive,
            MatchWord = searchOptions.MatchWord,
            ExactPhrase = searchOptions.ExactPhrase && !areImportedKeywords,
            SearchInFileNames = searchOptions.SearchInFileNames,
            IncludeSubfolders = searchOptions.FileEnumerationOptions?.IncludeSubfolders == true,
            MaxResults = appLicense == 0 ? 200 : 10000,
            ExcludedFolderPaths = [Constants.GetAppDataFolder()]
        };

        UpdateStatus(L("AvaloniaStatusSpotlightSearching"));
        var spotlightStopwatch = Stopwatch.StartNew();
        ConfigureFileLoaderFromSettings();
        // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is why
        // status updates go through UpdateStatus.
        IReadOnlyList<IndexedSearchResult> indexedResults = await _spotlightSearchProvider.SearchAsync(request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        _spotlightCandidates.Clear();
        // Only paths the file loader reports as supported become candidates. Blank and null
        // entries are removed before the check and again before grouping.
        IReadOnlyList<string> supportedCandidatePaths = fileLoader.FilterSupportedFilePaths(indexedResults
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.FilePath))
            .Select(x => x.FilePath));
        var supportedCandidatePathSet = new HashSet<string>(supportedCandidatePaths, StringComparer.OrdinalIgnoreCase);
        // Duplicates are merged case-insensitively and the first hit is kept, in index order.
        // Example: hits "A.txt", "a.TXT" and an unsupported "b.bin" leave one candidate, "A.txt".
        _spotlightCandidates.AddRange(indexedResults
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.FilePath))
            .Where(x => supportedCandidatePathSet.Contains(x.FilePath))
            .GroupBy(x => x.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First()));

        // Loaded files from the previous search are dropped, and the query and options are saved
        // in fields for LoadSpotlightResultsAsync to read. The free-version limit flag is reset
        // before those options are reused.
        _spotlightLoadedFiles.Clear();
        _spotlightSearchedWords = searchedWords ?? "";
        _spotlightAreImportedKeywords = areImportedKeywords;
        searchOptions.IsFreeVersionLimitReached = false;
        _spotlightSearchOptions = searchOptions;
        _spotlightSearchAnyWords = searchAnyWords;
        await LoadSpotlightResultsAsync(cancellationToken, spotlightStopwatch).ConfigureAwait(false);
    }

    /// <summary>
    /// With imported keywords the loaded list is joined by spaces. If that list is empty, the typed
    /// words are used, and null becomes an empty string.
    /// </summary>
    private string BuildIndexedSearchText(string searchedWords, bool areImportedKeywords)
    {
        if (areImportedKeywords && _loadedKeywordsList.Count > 0)
        {
            return string.Join(" ", _loadedKeywordsList);
        }

        return searchedWords ?? string.Empty;
    }

    /// <summary>
    /// Index search counts as selected only when the provider is available and the mode combo is on
    /// its second entry, index 1.
    /// </summary>
    private bool IsSpotlightSearchModeSelected()
    {
        return _spotlightSearchProvider.IsAvailable
               && _comboSearchMode != null
               && _comboSearchMode.SelectedIndex == 1;
    }

    private async Task LoadSpotlightResultsAsync(CancellationToken cancellationToken, Stopwatch spotlightStopwatch)
    {
        // With no candidates, the shared result and file lists are cleared and a fixed no-results
        // message is set, so stale results are not shown.
        if (_spotlightCandidates.Count == 0)
        {
            App.searchResult.Clear();
            App.dicFiles.Clear();
            classSearchText.finalResult = "No results found.<br><br>";
            return;
        }

        var nextPaths = _spotlightCandidates.Select(x => x.FilePath).ToList();
        if (nextPaths.Count > 0)
        {
            var previousFiles = _spotlightLoadedFiles.ToList();
            var progress = new Progress<int>(_ => { });
            // Text extraction runs on the thread pool. The previously loaded files are passed in,
            // and PDFs are read only up to the preview page limit.
            var result = await Task.Run(() => fileLoader.GetTextForFiles(nextPaths, progress, cancellationToken, previousFiles, SpotlightPdfPreviewPageLimit), cancellationToken).ConfigureAwait(false);

            foreach (FileData file in result.Files)
            {
                // Each returned file replaces any entry with the same path, compared
                // case-insensitively, so a path is never listed twice.
                _spotlightLoadedFiles.RemoveAll(x => string.Equals(x.filePath, file.filePath, StringComparison.OrdinalIgnoreCase));
                _spotlightLoadedFiles.Add(file);
            }
        }

        App.dicFiles.Clear();
        App.dicFiles.AddRange(_spotlightLoadedFiles);

        // The search engine is pointed at the indexed files only for this search. The finally
        // block restores its own list even after cancellation or an exception.
        List<FileData> originalFiles = classSearchText.dicFiles;
        classSearchText.dicFiles = _spotlightLoadedFiles;
        classSearchText.UseDarkFileIcons = IsDarkThemeActive();
        try
        {
            await Task.Run(() => classSearchText.SearchText(
                _spotlightSearchedWords,
                _spotlightAreImportedKeywords,
                _spotlightSearchOptions,
                _spotlightSearchAnyWords,
                cancellationToken), cancellationToken).ConfigureAwait(false);
            // After the text search, every candidate path is added to the results together with
            // the time elapsed since the index query began.
            classSearchText.IncludeResultPaths(_spotlightCandidates.Select(x => x.FilePath), spotlightStopwatch.Elapsed);
        }
        finally
        {
            classSearchText.dicFiles = originalFiles;
        }
    }

    /// <summary>
    /// Builds the home page HTML: up to 20 recent folders, the new-search and help links, an
    /// upgrade link for the free version, and support, feedback and language links. It then shows
    /// the page and clears the context panel.
    /// </summary>
    public void DisplayHome()
    {
        // Dark mode uses a different open-folder icon so that it stays visible on the dark page.
        string folderIcon = IsDarkThemeActive()
            ? BootstrapFileTypeIcons.GetFolderOpenIcon()
            : htmlLibrary.iconOpenFolder;

        string html = @"<div class='main' id='main'>
            <div class='main-title'>" + L("HomeWelcomeTitle", "7.5") + @"</div>
            ";

        html += @"<div class='section'>
               <div class='subtitle'>" + L("HomeRecentFolders") + @"</div>
               ";
        foreach (AvaloniaRecentFolder folder in _appSettings.RecentFolders.Take(20))
        {
            string recentPath = folder.FolderPath;
            // Paths shorter than three characters are skipped and are not shown as recent folders.
            if (recentPath.Length < 3)
            {
                continue;
            }

            // The link carries the raw path inside a reload command, while the visible text is
            // HTML-encoded.
            html += "<div class='folder'><img src='" + folderIcon + "'>&nbsp;&nbsp;<a class='folder' href='" + TormeRaLink.Command("reload", recentPath) + "'>" + HttpUtility.HtmlEncode(GetFolderDisplayPath(recentPath)) + @"</a></div>
                ";
        }

        html += "</div>";

        html += @"
                <br><br>
                <div class='section'>
                    <table>
			    <tr>
				    <td class='section-image'><img src='" + htmlLibrary.iconSearch + @"'></td>
				    <td class='section-title'><a class='section' href='" + TormeRaLink.Command("browse") + @"'>" + L("HomeNewSearch") + @"</a></td>

				    <td class='section-image'><img src='" + htmlLibrary.iconHelp + @"'></td>
				    <td class='section-title'><a class='section' href='" + TormeRaLink.Command("help") + @"'>" + L("HomeHelp") + @"</a></td>";

        // The upgrade cell appears only when appLicense is not 1, i.e. in the free state.
        if (appLicense != 1)
        {
            html += @"<td class='section-image'><img src='" + htmlLibrary.iconUpgrade + @"'></td>
						    <td class='section-title'><a class='section' href='" + GetUpgradeToProHref() + @"'>" + L("AvaloniaHomeUpgradeToFullVersion") + @"</a></td>";
        }

        html += @"</tr>
			    </table>
                    <br><br>
                    <a class='subsection' href='" + TormeRaLink.Open(SharedLocalizationManager.GetTormeRaUrl("/support")) + @"'>" + L("HomeContactSupport") + @"</a>
                    <span class='separator'>|</span>
                    <a class='subsection' href='" + TormeRaLink.Open(SharedLocalizationManager.GetTormeRaUrl("/feedback")) + @"'>" + L("HomeShareFeedback") + @"</a>
                    <span class='separator'>|</span>
                    <img class='subsection-icon' src='" + htmlLibrary.iconLanguage + @"'><a class='subsection' href='" + TormeRaLink.Command("options") + @"'>" + L("HomeChangeLanguage") + @"</a>
                </div>
                ";
        // The context panel is cleared after the page is replaced, so details from the last result
        // do not stay on screen.
        ChangeHtml(html);
        ClearContextPanel();
    }

    /// <summary>
    /// async void is needed for the event handler; HandleHtmlLinkAsync catches its own errors.
    /// </summary>
    private async void OnWebViewLinkClicked(object? sender, TormeRaWebViewLinkClickedEventArgs e)
    {
        await HandleHtmlLinkAsync(sender, e.Href);
    }

    private async Task HandleHtmlLinkAsync(object? sender, string? href)
    {
        LogOpenDiagnostic($"Link click sender='{sender?.GetType().FullName ?? ""}', href='{href ?? ""}'.");
        // Links that are not TormeRa links are opened only when they are absolute http, https or
        // mailto URIs. Anything else is logged and ignored.
        if (!TormeRaLink.TryParse(href, out TormeRaLink link))
        {
            // Purchase-URL overrides are applied to accepted external links before they are
            // opened.
            if (Uri.TryCreate(href, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || string.Equals(uri.Scheme, "mailto", StringComparison.OrdinalIgnoreCase)))
            {
                LogOpenDiagnostic($"External link parsed: scheme='{uri.Scheme}', target='{href}'.");
                OpenFileWithProcess(DistributionConfig.ApplyPurchaseUrlOverrides(href));
                return;
            }

            LogOpenDiagnostic("Link ignored because it is neither a TormeRa link nor a supported external URI.");
            return;
        }

        string action = link.Action;
        string target = link.Target;
        if (OpenDiagnosticsEnabled)
        {
            LogOpenDiagnostic($"TormeRa link parsed: action='{action}', target='{target}', fragment='{link.FragmentIndex}', targetInfo='{DescribeOpenTarget(target)}'.");
        }

        // Each action maps to one command; unknown actions do nothing. Any exception is written to
        // the log file and not shown to the user.
        try
        {
            if (action == "open")
            {
                OpenFileWithProcess(DistributionConfig.ApplyPurchaseUrlOverrides(target));
            }
            else if (action == "show")
            {
                // A show link without a fragment index is ignored.
                if (string.IsNullOrWhiteSpace(link.FragmentIndex))
                {
                    return;
                }

                DisplayFragmentContext(target, link.FragmentIndex);
            }
            else if (action == "function")
            {
                _ = link.Target;
            }
            else if (action == "reload")
            {
                // The reload target is the folder path that DisplayHome placed in the
                // recent-folder link.
                await LoadFolderAsync(target, false);
            }
            else if (action == "browse")
            {
                OnBrowseClick(sender, new RoutedEventArgs());
            }
            else if (action == "options")
            {
                OnOptionsClick(sender, new RoutedEventArgs());
            }
            else if (action == "help")
            {
                LoadHelpPage();
                UpdateStatus(L("AvaloniaStatusHelp"));
            }
            else if (action == "helpsection")
            {
                ScrollHelpToSection(target);
            }
            else if (action == "upgradepro")
            {
                ShowAppStoreUpgradeDialogAsync();
            }
        }
        catch (Exception ex)
        {
            LogToFile("Navigating - " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true once an opener process has started, without waiting to see whether the target
    /// actually opened. Every failure is logged, reported to the user and returns false, and no
    /// exception leaves the method.
    /// </summary>
    public bool OpenFileWithProcess(string path)
    {
        try
        {
            LogOpenDiagnostic($"Open request: rawPath='{path}'.");
            if (string.IsNullOrWhiteSpace(path))
            {
                LogOpenDiagnostic("Open request ignored because the path is empty.");
                return false;
            }

            var target = NormalizeOpenTarget(path);
            if (OpenDiagnosticsEnabled)
            {
                LogOpenDiagnostic($"Open target normalized: target='{target}', targetInfo='{DescribeOpenTarget(target)}'.");
            }

            // Local targets are checked before launching, so a missing file or folder gives a
            // clear not-found message instead of an opener error.
            if (IsLocalOpenTarget(target) && !File.Exists(target) && !Directory.Exists(target))
            {
                LogOpenDiagnostic("Open target rejected because the local file or folder does not exist.");
                ShowOpenTargetError(L("AvaloniaOpenTargetNotFound", target));
                return false;
            }

            ProcessStartInfo processStartInfo;
            if (OperatingSystem.IsWindows())
            {
                processStartInfo = new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                };
            }
            else if (OperatingSystem.IsMacOS())
            {
                // On macOS the target goes to open as a single argument, so spaces or quotes in
                // the path need no escaping.
                processStartInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                processStartInfo.ArgumentList.Add(target);
            }
            else if (OperatingSystem.IsLinux())
            {
                // On Linux the opener is chosen by TryCreateLinuxOpenStartInfo, whose error
                // message is shown as-is when it refuses.
                if (!TryCreateLinuxOpenStartInfo(target, out processStartInfo, out string openErrorMessage))
                {
                    LogOpenDiagnostic("Linux opener rejected target: " + openErrorMessage);
                    ShowOpenTargetError(openErrorMessage);
                    return false;
                }
            }
            else
            {
                processStartInfo = new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                };
            }

            LogOpenDiagnostic("Starting opener: " + DescribeProcessStartInfo(processStartInfo));
            // A null process is turned into an exception so that it takes the same reporting path
            // as any other start failure.
            var process = DiagnosticsProcess.Start(processStartInfo);
            if (process == null)
            {
                throw new InvalidOperationException("No operating system opener process was started.");
            }

            LogOpenDiagnostic($"Opener started: processId={process.Id}.");
            return true;
        }
        catch (Exception exception)
        {
            LogOpenDiagnostic($"Open request failed: rawPath='{path}', exception='{exception}'.");
            ShowOpenTargetError(L("AvaloniaOpenTargetFailed", path, exception.Message));
            return false;
        }
    }

    /// <summary>
    /// Order matters: inside the snap, external URIs are handled first. Anything that is not an
    /// existing regular file, such as a folder or URI, keeps xdg-open. For a file, a found document
    /// opener is started directly. If none is found, xdg-open is kept unless the default
    /// application is a file manager, in which case the method fails instead.
    /// </summary>
    private bool TryCreateLinuxOpenStartInfo(string target, out ProcessStartInfo startInfo, out string errorMessage)
    {
        // Inside the TormeRa snap, web and mail links are passed to snapctl user-open so they
        // open outside the sandbox. Files use the desktop opener.
        if (IsRunningInTormeRaSnap() && IsExternalUriOpenTarget(target))
        {
            startInfo = CreateLinuxSnapUserOpenStartInfo(target);
            errorMessage = "";
            LogOpenDiagnostic("Linux opener uses snapctl user-open for external URI: " + DescribeProcessStartInfo(startInfo) + ".");
            return true;
        }

        startInfo = CreateLinuxDesktopOpenStartInfo(target);
        errorMessage = "";
        LogOpenDiagnostic("Linux opener initial selection: " + DescribeProcessStartInfo(startInfo) + ".");

        if (!File.Exists(target))
        {
            LogOpenDiagnostic("Linux opener keeps xdg-open because the target is not a regular file.");
            return true;
        }

        string defaultDesktopApp = GetLinuxDefaultDesktopAppForFile(target);
        // The MIME type is only logged here; the choice depends on the default application.
        string mimeType = GetLinuxMimeTypeForFile(target);
        LogOpenDiagnostic($"Linux file association: mime='{mimeType}', defaultDesktopApp='{defaultDesktopApp}'.");

        string documentOpener = FindLinuxDocumentOpener(target, defaultDesktopApp);
        if (!string.IsNullOrWhiteSpace(documentOpener))
        {
            startInfo = new ProcessStartInfo
            {
                FileName = documentOpener,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add(target);
            // The direct opener gets the same environment clean-up as the xdg-open path.
            ApplyCleanLinuxDesktopEnvironment(startInfo);
            LogOpenDiagnostic("Linux opener changed to direct document opener: " + DescribeProcessStartInfo(startInfo) + ".");
            return true;
        }

        if (!IsLinuxFileManagerDesktopApp(defaultDesktopApp))
        {
            LogOpenDiagnostic("Linux opener keeps xdg-open because the default application is not a file manager.");
            return true;
        }

        LogOpenDiagnostic("Linux opener could not find a document fallback application.");
        // Returning false makes the caller show this message rather than start a process.
        errorMessage = L(
            "AvaloniaOpenTargetFailed",
            target,
            "No application is configured for this file type. Install LibreOffice, OnlyOffice, WPS Office, or set the default application for this file type.");
        return false;
    }

    /// <summary>
    /// Starts xdg-open with the target as one argument and the cleaned desktop environment.
    /// </summary>
    private static ProcessStartInfo CreateLinuxDesktopOpenStartInfo(string target)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "xdg-open",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add(target);
        ApplyCleanLinuxDesktopEnvironment(startInfo);
        return startInfo;
    }

    /// <summary>
    /// Builds a snapctl user-open call; unlike the xdg-open path, it applies no environment
    /// clean-up.
    /// </summary>
    private static ProcessStartInfo CreateLinuxSnapUserOpenStartInfo(string target)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "snapctl",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("user-open");
        startInfo.ArgumentList.Add(target);
        return startInfo;
    }

    private static bool IsRunningInTormeRaSnap()
    {
        // SNAP must start with the tormera snap directory, compared case-sensitively; an unset
        // variable counts as not running in the snap.
        string snap = Environment.GetEnvironmentVariable("SNAP") ?? "";
        return snap.StartsWith("/snap/tormera/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only absolute http, https and mailto URIs count as external, matching the set
    /// HandleHtmlLinkAsync accepts.
    /// </summary>
    private static bool IsExternalUriOpenTarget(string target)
    {
        return Uri.TryCreate(target, UriKind.Absolute, out Uri? uri)
               && (uri.Scheme == Uri.UriSchemeHttp
                   || uri.Scheme == Uri.UriSchemeHttps
                   || string.Equals(uri.Scheme, "mailto", StringComparison.OrdinalIgnoreCase));
    }
}
