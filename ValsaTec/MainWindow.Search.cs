/*
 * Handles the search button and records a folder's cache details in the recent-folders settings. A
 * search first passes a series of checks on the query and the app state, each of which can stop it
 * with a warning. It then runs either a Spotlight search or a substring search off the UI thread.
 * The result is read from classSearchText.finalResult and shown as HTML. The _isSearching flag
 * blocks a second search until the first ends, whether it finishes, is stopped or fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using TormeRa;
using TormeRa.Cache;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia.Platform;
using Avalonia;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Avalonia.Layout;
using System.Text.Json;
using Semi.Avalonia;
using Newtonsoft.Json.Linq;
using Avalonia.Media.Imaging;
using System.Security.Cryptography;
using Avalonia.Controls.Primitives;

namespace ValsaTec;

/// <summary>
/// Exposes operating system checks for platform-specific UI; UseMacUi and UseNativeMacMenu both
/// come from the same macOS test.
/// </summary>
internal static class PlatformProfile
{
    public static bool UseMacUi => OperatingSystem.IsMacOS();
    public static bool UseLinuxUi => OperatingSystem.IsLinux();
    public static bool UseNativeMacMenu => OperatingSystem.IsMacOS();
}

public partial class MainWindow : Window
{
    /// <summary>
    /// As an async void event handler, this method catches every failure of the search itself,
    /// because nothing awaits it to observe an exception.
    /// </summary>
    private async void OnSearchClick(object? sender, RoutedEventArgs e)
    {
        string searchedWords = _textSearchTerms.Text ?? "";
        // When no imported keyword search is active, any previously loaded keyword state is
        // cleared so the typed terms are searched on their own.
        bool areImportedKeywords = IsImportedKeywordSearchActive();
        if (!areImportedKeywords)
        {
            ClearLoadedKeywordSearchState();
        }

        // Only these bracket characters may be searched alone; for example "a" is rejected, while
        // "(" passes both length checks.
        string[] singleCharAllowed = new[] { "{", "}", "(", ")", "[", "]" };
        if (searchedWords.Length == 1 && !singleCharAllowed.Contains(searchedWords))
        {
            RaiseWarning(L("WarningEnterSearchWords"));
        }
        else if (searchedWords.Length < 2 && !singleCharAllowed.Contains(searchedWords))
        {
            RaiseWarning(L("WarningEnterSearchWords"));
        }
        else if (!folderIsChosen)
        {
            RaiseWarning(L("WarningChooseFolderOrReload"));
        }
        else if (loadingFilesInProgress)
        {
            RaiseWarning(L("WarningPleaseWaitFilesProcessed"));
        }
        else if (_isSearching)
        {
            RaiseWarning(L("WarningPleaseWaitFilesProcessed"));
        }
        else
        {
            SaveSearchSettings();
            HideProgressUi();
            ClearContextPanel();
            ChangeHtmlWithoutHistory(L("SearchInProgressHtml", GetFolderDisplayPath(selectedFolderPath)));
            // The token returned here goes to the search, and the finally block calls
            // ResetCancellationToken again once the search is over.
            var searchCancellationToken = ResetCancellationToken();
            var searchOptions = CreateSearchOptions();
            bool searchAnyWords = _checkAnyWords?.IsChecked == true;
            // The icon style is taken from the current theme before each search, so a theme switch
            // since the last search is picked up.
            classSearchText.UseDarkFileIcons = IsDarkThemeActive();
            try
            {
                // The flag is set inside the try so that the finally block clears it on every
                // outcome; the _isSearching check above depends on this.
                _isSearching = true;

                if (IsSpotlightSearchModeSelected())
                {
                    await RunSpotlightSearchAsync(searchedWords, areImportedKeywords, searchOptions, searchAnyWords, searchCancellationToken);
                }
                else
                {
                    // The substring search runs on a thread-pool task to keep the UI responsive;
                    // its output is read from finalResult after the await.
                    await Task.Run(() => classSearchText.SearchSubstrings(searchedWords, searchOptions, searchAnyWords, areImportedKeywords), searchCancellationToken);
                }
                ChangeSearchResultsHtml(classSearchText.finalResult);
                // The completion status text depends on which search mode is selected.
                UpdateStatus(IsSpotlightSearchModeSelected()
                    ? L("AvaloniaStatusSpotlightSearchCompleted")
                    : L("AvaloniaStatusSearchCompleted"));
            }
            catch (OperationCanceledException)
            {
                // A stopped search shows its own page and status but no dialog, unlike other
                // failures.
                ChangeHtml(L("AvaloniaSearchStoppedHtml"));
                UpdateStatus(L("AvaloniaStatusSearchStopped"));
            }
            catch (Exception ex)
            {
                // Other exceptions are written to the log in full before the user sees a generic
                // failure page and a dialog.
                LogToFile("Search failed: " + ex);
                ChangeHtml(L("AvaloniaSearchFailedHtml"));
                UpdateStatus(L("AvaloniaStatusSearchFailed"));
                await ShowMessage(L("AvaloniaSearchFailedDialog"), L("AvaloniaSearchButton"));
            }
            finally
            {
                _isSearching = false;
                ResetCancellationToken();
            }
        }
    }

    /// <summary>
    /// Records the folder at the top of the recent folders with its cache key, file count and the
    /// settings its text was read with, in the current cache format version, then saves the
    /// settings.
    /// </summary>
    private void UpdateRecentFolderCacheInfo(string folderPath, string cacheKey, int fileCount, long totalBytes)
    {
        // Without a path or a settings service, nothing is recorded or saved.
        if (string.IsNullOrWhiteSpace(folderPath) || _settingsService == null)
        {
            return;
        }

        // Subfolder inclusion comes from the checkbox, where a missing checkbox counts as false;
        // every other option comes from _appSettings.
        bool includeSubfolders = _checkIncludeSubfolders?.IsChecked == true;
        bool includeTextFiles = _appSettings.IncludeTextFiles;
        bool includeRtfFiles = _appSettings.IncludeRtfFiles;
        bool includeDocFiles = _appSettings.IncludeDocFiles;
        bool includeDocxFiles = _appSettings.IncludeDocxFiles;
        bool includeXlsFiles = _appSettings.IncludeXlsFiles;
        bool includeXlsxFiles = _appSettings.IncludeXlsxFiles;
        bool includePptFiles = _appSettings.IncludePptFiles;
        bool includePptxFiles = _appSettings.IncludePptxFiles;
        bool includeOdtFiles = _appSettings.IncludeOdtFiles;
        bool includeOdsFiles = _appSettings.IncludeOdsFiles;
        bool includeWpdFiles = _appSettings.IncludeWpdFiles;
        bool includePdfFiles = _appSettings.IncludePdfFiles;
        bool includeWordFiles = _appSettings.IncludeWordFiles;
        bool includeEmailFiles = _appSettings.IncludeEmailFiles;
        bool includeEpubFiles = _appSettings.IncludeEpubFiles;
        bool includeWpsWriterFiles = _appSettings.IncludeWpsWriterFiles;
        bool includeWpsSpreadsheetFiles = _appSettings.IncludeWpsSpreadsheetFiles;
        bool includeWpsPresentationFiles = _appSettings.IncludeWpsPresentationFiles;
        bool includeOfdFiles = _appSettings.IncludeOfdFiles;
        bool includeXmindFiles = _appSettings.IncludeXmindFiles;
        bool includeCnkiFiles = _appSettings.IncludeCnkiFiles;
        bool includeAudioFiles = _appSettings.IncludeAudioFiles;
        bool includeVideoFiles = _appSettings.IncludeVideoFiles;
        bool includeImageFiles = _appSettings.IncludeImageFiles;
        bool includeMediaFiles = _appSettings.IncludeMediaFiles;
        int maxFileSizeMb = _appSettings.MaxFileSizeMb;
        int maxPdfSizeMb = _appSettings.MaxPdfSizeMb;
        // The loader's count is stored as the larger of this and fileLoader.filesCount; for
        // example, a count of 100 here with filesCount 120 stores 120.
        int savedFilesCount = fileCount;

        // TryLoadFolderFromCacheAsync loads the cache only for an entry with this cache key, a
        // file count and the current cache format version.
        _settingsService.AddOrUpdateRecentFolder(
            _appSettings,
            folderPath,
            cacheKey,
            savedFilesCount,
            includeSubfolders,
            includeTextFiles,
            includeRtfFiles,
            includeDocFiles,
            includeDocxFiles,
            includeXlsFiles,
            includeXlsxFiles,
            includePptFiles,
            includePptxFiles,
            includeOdtFiles,
            includeOdsFiles,
            includeWpdFiles,
            includePdfFiles,
            includeWordFiles,
            includeEmailFiles,
            includeEpubFiles,
            includeWpsWriterFiles,
            includeWpsSpreadsheetFiles,
            includeWpsPresentationFiles,
            includeOfdFiles,
            includeXmindFiles,
            includeCnkiFiles,
            includeAudioFiles,
            includeVideoFiles,
            includeImageFiles,
            includeMediaFiles,
            maxFileSizeMb,
            maxPdfSizeMb,
            FolderCacheSerializer.CurrentFormatVersion,
            appLicense == 0,
            fileLoader.isFreeVersionLimitReached,
            fileLoader.MaxFilesReached == 1,
            Math.Max(fileLoader.filesCount, savedFilesCount),
            GetSecurityScopedBookmarkId(folderPath));
        // The entry changes only _appSettings in memory until this call persists it.
        _settingsService.Save(_appSettings);
        // A folder loaded from its cache is only recorded again; nothing new was written.
        if (totalBytes > 0)
        {
            LogToFile($"Saved {fileCount} files ({totalBytes} bytes) to the cache of {folderPath}.");
        }
    }
}
