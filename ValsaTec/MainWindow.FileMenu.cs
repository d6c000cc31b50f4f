/*
 * Builds the window's native menu bar and gives the app-level native menu entry points for About,
 * Preferences, License, Check for Updates and Quit. Clicks on native items pass through one static
 * gate that drops a repeat of the same action within 500 ms. The file also turns Linux
 * document-portal folder paths into readable host paths, using gdbus and a per-id cache, and feeds
 * the recent-folders combo box. At startup it loads settings and then language, HTML texts, theme,
 * log and license, in that order. It also moves search options between the settings object and the
 * controls, and paints the window chrome for light or dark appearance.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using TormeRa.Core.Localization;

namespace ValsaTec
{
    public partial class MainWindow
    {
        /// <summary>
        /// Back and Forward are built first and kept in fields, unlike the other items, so other
        /// code can reach them after the menu exists. In each NativeItem call, the first argument
        /// is the action name used by the duplicate-click gate and the second is the localization
        /// key for the header.
        /// </summary>
        private NativeMenu BuildNativeWindowMenu()
        {
            _nativeBackMenuItem = NativeItem("View/Back", "AvaloniaBackMenu", OnBackClick);
            _nativeForwardMenuItem = NativeItem("View/Forward", "AvaloniaForwardMenu", OnForwardClick);

            return NativeMenuOf(
                "Window",
                NativeSubMenu(
                    "File",
                    "AvaloniaFileMenu",
                    NativeItem("File/New Search Terms", "AvaloniaNewSearchTermsMenu", OnNewSearchClick),
                    NativeItem("File/Select Folder", "AvaloniaSelectFolderToSearchMenu", OnBrowseClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("File/Import Search Terms", "AvaloniaImportSearchTermsMenu", OnImportClick),
                    NativeItem("File/Add Search Terms", "AvaloniaAddSearchTermsMenu", OnAddTermsClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("File/Export Text", "AvaloniaExportTextMenu", OnExportTextClick),
                    NativeItem("File/Export CSV", "AvaloniaExportCsvMenu", OnExportCsvClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("File/Print", "AvaloniaPrintMenu", OnPrintClick)),
                NativeSubMenu(
                    "Edit",
                    "AvaloniaEditMenu",
                    NativeItem("Edit/Cut", "AvaloniaCutMenu", OnCutClick),
                    NativeItem("Edit/Copy", "AvaloniaCopyMenu", OnCopyClick),
                    NativeItem("Edit/Paste", "AvaloniaPasteMenu", OnPasteClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("Edit/Select All", "AvaloniaSelectAllMenu", OnSelectAllClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("Edit/Find", "AvaloniaFindMenu", OnFindClick)),
                NativeSubMenu(
                    "View",
                    "AvaloniaViewMenu",
                    _nativeBackMenuItem,
                    _nativeForwardMenuItem,
                    new NativeMenuItemSeparator(),
                    NativeItem("View/Home", "AvaloniaHomeMenu", OnHomeClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("View/Zoom In", "AvaloniaZoomInMenu", OnZoomInClick),
                    NativeItem("View/Zoom Out", "AvaloniaZoomOutMenu", OnZoomOutClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("View/TormeRa Log", "AvaloniaTormeRaLogMenu", OnViewLogClick)),
                NativeSubMenu(
                    "Tools",
                    "AvaloniaToolsMenu",
                    NativeItem("Tools/Stop Reading Files", "AvaloniaStopProcessingFilesMenu", OnStopClick),
                    NativeItem("Tools/Reload", "AvaloniaReloadFilesMenu", OnReloadClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("Tools/Clear Recent", "AvaloniaClearRecentFoldersMenu", OnClearRecentClick),
                    new NativeMenuItemSeparator(),
                    NativeItem("Tools/Reset Settings", "AvaloniaResetSettingsMenu", OnResetClick)),
                NativeSubMenu(
                    "Help",
                    "AvaloniaHelpMenu",
                    NativeItem("Help/TormeRa Help", "AvaloniaTormeRaHelpMenu", OnHelpClick),
                    NativeItem("Help/FAQ", "AvaloniaFaqMenu", OnFaqClick),
                    NativeItem("Help/Support", "AvaloniaSupportMenu", OnSupportClick)));
        }

        /// <summary>
        /// Makes a header item whose submenu holds the given items. Its header goes through the
        /// same localization and cleanup as leaf items.
        /// </summary>
        private NativeMenuItem NativeSubMenu(string diagnosticName, string key, params NativeMenuItemBase[] items)
        {
            return new NativeMenuItem
            {
                Header = CleanMenuHeader(L(key)),
                IsEnabled = true,
                IsVisible = true,
                Menu = NativeMenuOf(diagnosticName, items)
            };
        }

        private NativeMenu NativeMenuOf(string name, params NativeMenuItemBase[] items)
        {
            var menu = new NativeMenu();
            // Every menu and submenu built here refreshes the history buttons when the platform
            // asks it to update, so the Back and Forward state is current whenever a menu opens.
            menu.NeedsUpdate += (_, _) => UpdateHistoryButtons();
            foreach (var item in items)
                menu.Add(item);
            // Each menu built here stays referenced from this list after it is returned.
            _retainedNativeMenus.Add(menu);
            return menu;
        }

        /// <summary>
        /// The click handler is not attached directly. It goes through InvokeNativeMenuAction keyed
        /// by actionName, so a repeated click on the same item can be dropped. No caller here
        /// passes isEnabled as false.
        /// </summary>
        private NativeMenuItem NativeItem(
            string actionName,
            string key,
            EventHandler<RoutedEventArgs> handler,
            bool isEnabled = true)
        {
            var item = new NativeMenuItem
            {
                Header = CleanMenuHeader(L(key)),
                IsEnabled = isEnabled,
                IsVisible = true
            };
            item.Click += (_, _) => InvokeNativeMenuAction(actionName, handler);
            return item;
        }

        private void InvokeNativeMenuAction(string actionName, EventHandler<RoutedEventArgs> handler)
        {
            // The gate runs before the null-handler check, so even a click with no handler counts
            // as the last action seen.
            if (SuppressDuplicateNativeMenuAction(actionName, out _) || handler == null)
                return;

            // Handlers get this window as sender and fresh RoutedEventArgs, the same shape as the
            // toolbar and menu click handlers they share.
            handler.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Static state with a lock: the last action name and time are shared by every MainWindow
        /// and every thread. Only a repeat of the same name within 500 ms counts as a duplicate.
        /// For a different name the window value is NaN, and NaN &lt; 500 is false.
        /// </summary>
        public static bool SuppressDuplicateNativeMenuAction(string diagnosticName, out double duplicateWindowMs)
        {
            lock (s_nativeMenuActionLock)
            {
                var now = DateTime.UtcNow;
                duplicateWindowMs = diagnosticName == s_lastNativeMenuActionName
                    ? (now - s_lastNativeMenuActionAt).TotalMilliseconds
                    : double.NaN;
                bool duplicate = diagnosticName == s_lastNativeMenuActionName
                    && duplicateWindowMs < 500d;
                // The time is updated on suppressed clicks too. Clicks on "View/Back" at 0, 300
                // and 600 ms give one action, because each gap measured is 300 ms. A fourth click
                // at 1200 ms is 600 ms after the last one and runs.
                s_lastNativeMenuActionName = diagnosticName;
                s_lastNativeMenuActionAt = now;
                return duplicate;
            }
        }

        private static string CleanMenuHeader(string header)
        {
            // Avalonia headers use underscores to mark access keys, and native menus would show
            // them. A null lookup becomes an empty header. For example, "_File " becomes "File".
            return (header ?? "").Replace("_", "").Trim();
        }

        public void ShowAboutFromNativeMenu()
        {
            // App-level native menu entry points call the window's click handlers directly, on the
            // calling thread.
            OnAboutClick(this, new RoutedEventArgs());
        }

        public void ShowPreferencesFromNativeMenu()
        {
            OnOptionsClick(this, new RoutedEventArgs());
        }

        public void ShowLicenseFromNativeMenu()
        {
            OnLicenseClick(this, new RoutedEventArgs());
        }

        public void CheckForUpdatesFromNativeMenu()
        {
            // Unlike the other entry points, this one is marshalled: it runs at once on the UI
            // thread and is posted there from any other thread.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                OnCheckForUpdatesClick(this, new RoutedEventArgs());
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => OnCheckForUpdatesClick(this, new RoutedEventArgs()));
        }

        public void QuitFromNativeMenu()
        {
            OnExitClick(this, new RoutedEventArgs());
        }

        private static void SetMenuHeader(MenuItem item, string key)
        {
            // The literal key "TormeRa" is displayed as written and is never looked up in the
            // localization table.
            if (item != null)
                item.Header = key == "TormeRa" ? key : L(key);
        }

        private static void SetToolTip(Control control, string key)
        {
            // A null control is ignored, so callers can pass controls that may not have been
            // looked up.
            if (control != null)
                ToolTip.SetTip(control, L(key));
        }

        internal static string L(string key)
        {
            // Every localized string in this window goes through this lookup. The overload below
            // forwards format arguments for templated strings.
            return SharedLocalizationManager.GetString(key);
        }

        internal static string L(string key, params object[] args)
        {
            return SharedLocalizationManager.GetString(key, args);
        }

        private static bool IsLinuxDocumentPortalPath(string folderPath)
        {
            // Off Linux, or for a blank path, nothing counts as a portal path, so the portal
            // helpers below all fall back to the plain path.
            if (!OperatingSystem.IsLinux() || string.IsNullOrWhiteSpace(folderPath))
                return false;

            string normalized = folderPath.Replace('\\', '/');
            // The trailing slash is trimmed so the prefix check works whether or not the variable
            // ends in "/". Backslashes are made forward slashes on both sides before comparing.
            string xdgRuntimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")?.Replace('\\', '/').TrimEnd('/') ?? "";
            if (!string.IsNullOrWhiteSpace(xdgRuntimeDir)
                && normalized.StartsWith(xdgRuntimeDir + "/doc/", StringComparison.Ordinal))
            {
                return true;
            }

            // Fallback when XDG_RUNTIME_DIR is unset or does not match: the shape
            // run/user/<any>/doc/<more>. For example, "/run/user/1000/doc/abc/Reports" splits into
            // 6 segments and passes. "/run/user/1000/doc" has only 4 and fails. The third segment
            // is not checked.
            string[] parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 5
                && string.Equals(parts[0], "run", StringComparison.Ordinal)
                && string.Equals(parts[1], "user", StringComparison.Ordinal)
                && string.Equals(parts[3], "doc", StringComparison.Ordinal);
        }

        private static bool TryGetLinuxDocumentPortalId(string folderPath, out string documentId)
        {
            documentId = "";
            if (!IsLinuxDocumentPortalPath(folderPath))
                return false;

            string[] parts = folderPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Takes the first segment that equals "doc" exactly. The document id is the segment
            // right after it.
            int docIndex = Array.IndexOf(parts, "doc");
            if (docIndex < 0 || docIndex + 1 >= parts.Length)
                return false;

            int idIndex = docIndex + 1;
            // For paths of the form doc/by-app/<app>/<id>, the id sits two segments further on.
            // For example, ".../doc/by-app/org.app/ab12/x" gives "ab12". Without at least two
            // segments after "by-app", "by-app" itself is taken as the id.
            if (string.Equals(parts[idIndex], "by-app", StringComparison.Ordinal) && idIndex + 2 < parts.Length)
                idIndex += 2;

            documentId = parts[idIndex];
            return !string.IsNullOrWhiteSpace(documentId);
        }

        private static bool TryGetLinuxDocumentPortalHostPath(string folderPath, out string hostPath)
        {
            hostPath = "";
            if (!TryGetLinuxDocumentPortalId(folderPath, out string documentId))
                return false;

            // The lock covers only the cache reads and writes. It is not held while gdbus runs, so
            // two threads can query the same id at once, and the later write stands.
            lock (s_linuxDocumentPortalHostPathCacheLock)
            {
                if (s_linuxDocumentPortalHostPathCache.TryGetValue(documentId, out hostPath))
                    return !string.IsNullOrWhiteSpace(hostPath);
            }

            hostPath = QueryLinuxDocumentPortalHostPath(documentId);
            // Empty results are cached as well, so a failed lookup for an id is not retried while
            // the process runs, and the method keeps returning false for it.
            lock (s_linuxDocumentPortalHostPathCacheLock)
                s_linuxDocumentPortalHostPathCache[documentId] = hostPath;

            return !string.IsNullOrWhiteSpace(hostPath);
        }

        private static string QueryLinuxDocumentPortalHostPath(string documentId)
        {
            // The id is placed inside a GVariant array literal below. Allowing only letters,
            // digits, '_' and '-' keeps quotes and brackets out of that literal.
            if (string.IsNullOrWhiteSpace(documentId)
                || !System.Text.RegularExpressions.Regex.IsMatch(documentId, "^[A-Za-z0-9_-]+$"))
            {
                return "";
            }

            try
            {
                // ArgumentList passes each argument to gdbus on its own without a shell, and
                // GetHostPaths is asked for the single id.
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "gdbus",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList =
                    {
                        "call",
                        "--session",
                        "--dest", "org.freedesktop.portal.Documents",
                        "--object-path", "/org/freedesktop/portal/documents",
                        "--method", "org.freedesktop.portal.Documents.GetHostPaths",
                        $"['{documentId}']"
                    }
                });

                if (process == null)
                    return "";

                // Waits at most 1200 ms. A process that hangs is killed, and a failure to kill is
                // ignored, so the UI caller is never blocked longer than that.
                if (!process.WaitForExit(1200))
                {
                    try { process.Kill(); } catch { }
                    return "";
                }

                string output = process.StandardOutput.ReadToEnd();
                if (process.ExitCode != 0)
                    return "";

                // Takes the first b'...' byte-string literal in gdbus's text output. Inside it, a
                // backslash plus any character counts as one unit, so an escaped quote does not
                // end the match.
                var match = System.Text.RegularExpressions.Regex.Match(
                    output,
                    "b'(?<path>(?:\\\\.|[^'])*)'");
                return match.Success ? UnescapeGVariantByteString(match.Groups["path"].Value) : "";
            }
            catch
            {
                // Any failure, such as gdbus missing or a failure to start or read, gives an empty
                // path, which callers treat as "not resolved".
                return "";
            }
        }

        private static string UnescapeGVariantByteString(string value)
        {
            // Undoes only the two escapes the regex allows for: \' becomes ' and \\ becomes \. For
            // example, "it\'s" becomes "it's".
            return value.Replace("\\'", "'").Replace("\\\\", "\\");
        }

        /// <summary>
        /// There are three outcomes: a non-portal path comes back unchanged; a portal path resolved
        /// through gdbus comes back as its host path; otherwise the last folder name plus "/" is
        /// shown. For example, "/run/user/1000/doc/abc/Reports/" becomes "Reports/", and the full
        /// path is returned if no name can be taken.
        /// </summary>
        private static string GetFolderDisplayPath(string folderPath)
        {
            if (!IsLinuxDocumentPortalPath(folderPath))
                return folderPath;

            if (TryGetLinuxDocumentPortalHostPath(folderPath, out string hostPath))
                return hostPath;

            string trimmed = folderPath.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar,
                '/');
            string name = System.IO.Path.GetFileName(trimmed);
            return string.IsNullOrWhiteSpace(name) ? folderPath : name + "/";
        }

        private static string GetComboFolderPath(ComboBox comboBox)
        {
            // The combo may hold RecentFolderDisplayItem entries or bare strings. Either way the
            // real path is returned, not the display text, and an empty string is returned for no
            // selection or a null combo.
            return comboBox?.SelectedItem switch
            {
                RecentFolderDisplayItem item => item.ActualPath,
                string text => text,
                _ => ""
            };
        }

        private void SetSelectedFolderComboPath(string folderPath)
        {
            if (_comboFolders == null)
                return;

            if (_comboFolders.ItemsSource != null)
            {
                foreach (var item in _comboFolders.ItemsSource.OfType<RecentFolderDisplayItem>())
                {
                    // Matches on the real path without regard to case. When nothing matches, a new
                    // item is put at the top of the list and selected.
                    if (string.Equals(item.ActualPath, folderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _comboFolders.SelectedItem = item;
                        return;
                    }
                }
            }

            var newItem = new RecentFolderDisplayItem(
                folderPath,
                GetFolderDisplayPath(folderPath));
            // The combo drops a selected item that is not in its list.
            _comboFolders.ItemsSource = _comboFolders.ItemsSource?.OfType<RecentFolderDisplayItem>().Prepend(newItem).ToList() ?? [newItem];
            _comboFolders.SelectedItem = newItem;
        }

        private void LoadRecentFolders()
        {
            if (_comboFolders == null)
                return;

            // The flag is raised only while the list is replaced and the selection cleared. Code
            // that reacts to folder-selection changes can check it to ignore these programmatic
            // changes.
            _updatingFolderSelection = true;
            // Blank recent-folder paths are skipped. Each entry keeps its real path and gets a
            // display path, which may run gdbus for portal folders.
            _comboFolders.ItemsSource = _appSettings.RecentFolders
                .Where(x => !string.IsNullOrWhiteSpace(x.FolderPath))
                .Where(ShouldShowRecentFolder)
                .Select(x => new RecentFolderDisplayItem(x.FolderPath, GetFolderDisplayPath(x.FolderPath)))
                .ToList();
            // Index -1 leaves no folder selected after loading, even if the list has entries.
            _comboFolders.SelectedIndex = -1;
            _updatingFolderSelection = false;
        }

        private bool ShouldShowRecentFolder(AvaloniaRecentFolder folder)
        {
            // Returns true for every folder, so this filter keeps all entries.
            return true;
        }

        private void ApplySettingsToControls()
        {
            // SaveSearchSettings returns early while this flag is set. Change events raised by the
            // assignments below therefore do not save half-applied settings; the finally block
            // clears the flag even if an assignment throws.
            _applyingSettingsToControls = true;
            try
            {
                if (_textSearchTerms != null)
                    _textSearchTerms.Text = _appSettings.LastSearchedWords ?? "";

                // Stored indexes are clamped to the combo's range. For example, an OrderByIndex of
                // 5 shows as 2 and -1 shows as 0.
                if (_comboOrderBy != null)
                    _comboOrderBy.SelectedIndex = Math.Clamp(_appSettings.OrderByIndex, 0, 2);
                // Mode 1 is shown only when the Spotlight provider is available. Otherwise mode 0
                // is forced, whatever was saved.
                if (_comboSearchMode != null)
                    _comboSearchMode.SelectedIndex = _spotlightSearchProvider.IsAvailable
                        ? Math.Clamp(_appSettings.SearchModeIndex, 0, 1)
                        : 0;

                if (_checkCaseSensitive != null)
                    _checkCaseSensitive.IsChecked = _appSettings.CaseSensitive;
                if (_checkMatchWord != null)
                    _checkMatchWord.IsChecked = _appSettings.MatchWord;
                if (_checkAnyWords != null)
                    _checkAnyWords.IsChecked = _appSettings.AnyWords;
                if (_checkExactPhrase != null)
                    _checkExactPhrase.IsChecked = _appSettings.ExactPhrase;
                if (_checkSearchFileNames != null)
                    _checkSearchFileNames.IsChecked = _appSettings.SearchInFileNames;
                if (_checkIncludeSubfolders != null)
                    _checkIncludeSubfolders.IsChecked = _appSettings.IncludeSubfolders;
            }
            finally
            {
                _applyingSettingsToControls = false;
            }
        }

        private void SaveSearchSettings()
        {
            // Does nothing while settings are being pushed into the controls, or before
            // InitLogFile has created the settings object and service.
            if (_applyingSettingsToControls || _appSettings == null || _settingsService == null)
                return;

            // When an imported keyword search is active, the saved search text is cleared, so the
            // textbox contents are not stored in its place.
            _appSettings.LastSearchedWords = IsImportedKeywordSearchActive() ? "" : _textSearchTerms?.Text ?? "";
            _appSettings.OrderByIndex = _comboOrderBy?.SelectedIndex ?? 0;
            // The mode is saved from the actual selection test, not the combo index. Anything
            // other than Spotlight is stored as 0.
            _appSettings.SearchModeIndex = IsSpotlightSearchModeSelected() ? 1 : 0;
            // A missing control or an unchecked or indeterminate box is saved as false.
            _appSettings.CaseSensitive = _checkCaseSensitive?.IsChecked == true;
            _appSettings.MatchWord = _checkMatchWord?.IsChecked == true;
            _appSettings.AnyWords = _checkAnyWords?.IsChecked == true;
            _appSettings.ExactPhrase = _checkExactPhrase?.IsChecked == true;
            _appSettings.SearchInFileNames = _checkSearchFileNames?.IsChecked == true;
            _appSettings.IncludeSubfolders = _checkIncludeSubfolders?.IsChecked == true;
            _settingsService.Save(_appSettings);
        }

        protected void InitLogFile()
        {
            string cacheDirectory = Constants.GetAppDataFolder();
            _cacheDirectory = cacheDirectory;
            _settingsService = new AvaloniaSettingsService(cacheDirectory);
            // The presence check runs before Load, so "no language ever saved" can be told apart
            // from a default value the loaded settings may carry.
            bool hadSavedLanguageCode = _settingsService.HasSavedLanguageCode();
            _appSettings = _settingsService.Load();
            // A saved code is normalized. Without one, the build or environment default is used.
            string languageCode = hadSavedLanguageCode
                ? SharedLocalizationManager.NormalizeLanguageCode(_appSettings.LanguageCode)
                : GetDefaultStartupLanguageCode();
            // The settings are written back only when no code was saved or normalization changed
            // it, ignoring case, so a normal start does not rewrite the settings file.
            bool persistLanguageChoice = !hadSavedLanguageCode
                || !string.Equals(_appSettings.LanguageCode, languageCode, StringComparison.OrdinalIgnoreCase);
            _appSettings.LanguageCode = languageCode;
            if (persistLanguageChoice)
                _settingsService.Save(_appSettings);
            // Localization is configured before anything below reads localized text.
            SharedLocalizationManager.Configure(_appSettings.LanguageCode);
            // HtmlLibrary reads its texts when it is made, so it is made in the configured language.
            htmlLibrary = new HtmlLibrary();
            htmlHeader = htmlLibrary.GetHtmlHeader();
            htmlFooter = htmlLibrary.htmlFooter;
            // The theme is applied only after settings load, because it reads Appearance from
            // them.
            ApplyConfiguredThemeVariant();
            _folderCacheService = new TormeRa.Cache.FolderCacheService(new TormeRa.Cache.FolderCacheSerializer());

            logFile = Constants.GetLogFilePath();
            EnsureLogFileAvailable();
            // The file loader receives the log path only after the path is set.
            fileLoader.logFile = logFile;
            _licenseStorage = AvaloniaLicenseStorageFactory.Create(cacheDirectory, LogToFile);
            _licenseService = new TormeRa.Licensing.LicenseService(_licenseStorage);
            // The log file is cleared as the last startup step.
            ClearLogFile();
        }

        private static string GetDefaultStartupLanguageCode()
        {
            // China and reseller builds always start in Simplified Chinese when no language was
            // saved. Other builds pick the best supported code for the environment.
            if (Constants.IsChinaBuild || Constants.IsResellerBuild)
                return "zh-CN";

            return SharedLocalizationManager.GetBestSupportedLanguageCodeForCurrentEnvironment();
        }

        private void ApplyConfiguredThemeVariant()
        {
            // On Linux neither the theme variant nor the chrome colors are touched.
            if (OperatingSystem.IsLinux())
                return;

            if (Application.Current != null)
            {
                // A null Appearance counts as light. Only an exact match with AppearanceDark
                // selects the dark variant.
                Application.Current.RequestedThemeVariant = (_appSettings?.Appearance ?? AppearanceLight) == AppearanceDark
                    ? Avalonia.Styling.ThemeVariant.Dark
                    : Avalonia.Styling.ThemeVariant.Light;
            }

            // The window chrome is painted after the application theme variant is set.
            ApplyMainWindowChromeTheme();
        }

        private void ApplyMainWindowChromeTheme()
        {
            if (OperatingSystem.IsLinux())
                return;

            // Every color below comes from the palette for this one flag. File icons in search
            // results switch with it too.
            bool dark = IsDarkThemeActive();
            classSearchText.UseDarkFileIcons = dark;

            var appBackground = TormeRaThemePalette.WindowBackground(dark);
            var toolBackground = TormeRaThemePalette.ToolbarBackground(dark);
            var panelBackground = TormeRaThemePalette.PanelBackground(dark);
            var contentBackground = TormeRaThemePalette.ContentBackground(dark);
            // The context panel header reuses the toolbar background rather than a color of its
            // own.
            var contextHeaderBackground = TormeRaThemePalette.ToolbarBackground(dark);
            var borderBrush = TormeRaThemePalette.Border(dark);
            var contextBorderBrush = TormeRaThemePalette.ContextBorder(dark);
            var splitterBrush = TormeRaThemePalette.Splitter(dark);
            var primaryText = TormeRaThemePalette.PrimaryText(dark);
            var secondaryText = TormeRaThemePalette.SecondaryText(dark);
            var inputBackground = TormeRaThemePalette.InputBackground(dark);
            var inputBorder = TormeRaThemePalette.InputBorder(dark);
            var progressTrack = TormeRaThemePalette.ProgressTrack(dark);
            var progressAccent = TormeRaThemePalette.ProgressAccent(dark);

            // Each named control is null-checked before it is painted, so controls that do not
            // exist are skipped and the rest are still painted.
            Background = appBackground;

            if (_rootDockPanel != null)
                _rootDockPanel.Background = appBackground;
            if (_menuBar != null)
            {
                _menuBar.Background = toolBackground;
                _menuBar.Foreground = primaryText;
            }
            ApplyTopMenuTextTheme(dark);
            if (_toolbarBar != null)
                _toolbarBar.Background = toolBackground;
            ApplyThemedToolbarIcons(dark);
            if (_searchBar != null)
                _searchBar.Background = panelBackground;
            if (_settingsBar != null)
                _settingsBar.Background = panelBackground;
            if (_statusBar != null)
                _statusBar.Background = toolBackground;

            if (_mainContentBorder != null)
            {
                _mainContentBorder.Background = contentBackground;
                _mainContentBorder.BorderBrush = borderBrush;
            }
            if (_htmlContentHost != null)
                _htmlContentHost.Background = contentBackground;
            if (_contextHtmlContentHost != null)
                _contextHtmlContentHost.Background = contentBackground;
            // Only HTML panels that implement the themed interface change. Others are left as they
            // are.
            SetHtmlPanelDarkTheme(_htmlContent, dark);
            SetHtmlPanelDarkTheme(_contextHtmlContent, dark);

            if (_contextPanelBorder != null)
            {
                _contextPanelBorder.Background = contentBackground;
                _contextPanelBorder.BorderBrush = contextBorderBrush;
            }
            if (_contextHeader != null)
            {
                _contextHeader.Background = contextHeaderBackground;
                _contextHeader.BorderBrush = contextBorderBrush;
            }

            if (_resultsSplitter != null)
                _resultsSplitter.Background = splitterBrush;
            if (_settingsSeparator1 != null)
                _settingsSeparator1.Fill = splitterBrush;
            if (_settingsSeparator2 != null)
                _settingsSeparator2.Fill = splitterBrush;

            if (_orderByLabel != null)
                _orderByLabel.Foreground = secondaryText;
            if (_searchModeLabel != null)
                _searchModeLabel.Foreground = secondaryText;
            if (_statusText != null)
                _statusText.Foreground = secondaryText;
            if (_contextTitle != null)
                _contextTitle.Foreground = primaryText;

            ApplyMainInputTheme(_textSearchTerms, inputBackground, inputBorder, primaryText);
            ApplyMainInputTheme(_comboFolders, inputBackground, inputBorder, primaryText);
            ApplyMainInputTheme(_comboOrderBy, inputBackground, inputBorder, primaryText);
            ApplyMainInputTheme(_comboSearchMode, inputBackground, inputBorder, primaryText);
            // Check boxes get the secondary text color, like the labels above.
            ApplyMainCheckBoxTheme(dark, secondaryText);

            if (_progressOverlay != null)
                _progressOverlay.Background = contentBackground;
            if (_progressMessage != null)
                _progressMessage.Foreground = primaryText;
            if (_progressReady != null)
                _progressReady.Foreground = primaryText;
            if (_progressText != null)
                _progressText.Foreground = progressAccent;
            if (_fileLoadingProgress != null)
            {
                _fileLoadingProgress.Background = progressTrack;
                _fileLoadingProgress.Foreground = progressAccent;
            }
        }

        private bool IsDarkThemeActive()
        {
            // Linux always reports light, matching the two theme methods above that skip Linux.
            if (OperatingSystem.IsLinux())
                return false;
            // Here the appearance is compared ignoring case.
            return string.Equals(
                _appSettings?.Appearance ?? AppearanceLight,
                AppearanceDark,
                StringComparison.OrdinalIgnoreCase);
        }

        private static void SetHtmlPanelDarkTheme(ITormeRaHtmlPanel panel, bool dark)
        {
            if (panel is ITormeRaThemedHtmlPanel themedPanel)
                themedPanel.SetDarkTheme(dark);
        }

        /// <summary>
        /// Null controls are skipped. Each input gets the same background, text color and a fixed
        /// 1-pixel border.
        /// </summary>
        private static void ApplyMainInputTheme(TextBox control, IBrush background, IBrush border, IBrush foreground)
        {
            if (control == null)
                return;

            control.Background = background;
            control.Foreground = foreground;
            control.BorderBrush = border;
            control.BorderThickness = new Avalonia.Thickness(1);
        }
    }
}
