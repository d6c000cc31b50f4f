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
using ValsaTec.Services;
using System.Security.Cryptography;
using Avalonia.Controls.Primitives;

namespace ValsaTec;

internal static class PlatformProfile
{
    public static bool UseMacUi => OperatingSystem.IsMacOS();
    public static bool UseLinuxUi => OperatingSystem.IsLinux();
    public static bool UseNativeMacMenu => OperatingSystem.IsMacOS();
}

public partial class MainWindow : Window
{
    private async void SearchButton_Click(object? sender, RoutedEventArgs e)
    {
        string searchedWords = _textSearchTerms.Text ?? "";
        // The imported keyword state is kept only when that mode is active. Otherwise stale
        // keywords would leak into a typed search.
        bool areImportedKeywords = IsImportedKeywordSearchActive();
        if (!areImportedKeywords)
        {
            ClearLoadedKeywordSearchState();
        }

        string[] singleCharAllowed = new[] { "{", "}", "(", ")", "[", "]" };
        // A single character is rejected unless it is one of these bracket characters. The empty
        // string fails the next test, so at least two characters are needed otherwise.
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
            // A fresh token is taken for each search. The finally block resets it again, so a
            // later cancel cannot reach a finished search.
            var searchCancellationToken = ResetCancellationToken();
            var searchOptions = CreateSearchOptions();
            bool searchAnyWords = _checkAnyWords?.IsChecked == true;
            // The icon theme is set before the search starts, because the result HTML is built
            // during the search.
            classSearchText.UseDarkFileIcons = IsDarkThemeActive();
            try
            {
                _isSearching = true;

                if (IsSpotlightSearchModeSelected())
                {
                    await RunSpotlightSearchAsync(searchedWords, areImportedKeywords, searchOptions, searchAnyWords, searchCancellationToken);
                }
                else
                {
                    await Task.Run(() => classSearchText.SearchSubstrings(searchedWords, searchOptions, searchAnyWords, areImportedKeywords), searchCancellationToken);
                }
                // This runs on the UI thread after the await. finalResult is read only once the
                // search has finished.
                ChangeSearchResultsHtml(classSearchText.finalResult);
                UpdateStatus(IsSpotlightSearchModeSelected()
                    ? L("AvaloniaStatusSpotlightSearchCompleted")
                    : L("AvaloniaStatusSearchCompleted"));
            }
            catch (OperationCanceledException)
            {
                ChangeHtml(L("AvaloniaSearchStoppedHtml"));
                UpdateStatus(L("AvaloniaStatusSearchStopped"));
            }
            catch (Exception ex)
            {
                LogToFile("Search failed: " + ex);
                ChangeHtml(L("AvaloniaSearchFailedHtml"));
                UpdateStatus(L("AvaloniaStatusSearchFailed"));
                await ShowMessage(L("AvaloniaSearchFailedDialog"), L("AvaloniaSearchButton"));
            }
            finally
            {
                // The flag is cleared on every path, including failure and cancel, so the button
                // works again.
                _isSearching = false;
                ResetCancellationToken();
            }
        }
    }

    private async Task<bool> TryLoadCachedFolderIndexAsync(string folderPath, CancellationToken token)
    {
        var recentFolder = FindRecentFolder(folderPath);
        // Any difference between the stored entry and the current settings rejects the cache, so
        // the folder is read from disk again. This covers the subfolder flag, every file-type
        // switch, both size limits and the license state. The format version must equal the 6 that
        // SaveFolderIndexAsync stores. Any new setting that changes which files are read needs a
        // check here and a matching value in the save path.
        if (recentFolder == null ||
            string.IsNullOrWhiteSpace(recentFolder.CacheKey) ||
            recentFolder.CacheFormatVersion != 6 ||
            recentFolder.IncludeSubfolders != (_checkIncludeSubfolders?.IsChecked == true) ||
            recentFolder.IncludeTextFiles != _appSettings.IncludeTextFiles ||
            recentFolder.IncludeRtfFiles != _appSettings.IncludeRtfFiles ||
            recentFolder.IncludeDocFiles != _appSettings.IncludeDocFiles ||
            recentFolder.IncludeDocxFiles != _appSettings.IncludeDocxFiles ||
            recentFolder.IncludeXlsFiles != _appSettings.IncludeXlsFiles ||
            recentFolder.IncludeXlsxFiles != _appSettings.IncludeXlsxFiles ||
            recentFolder.IncludePptFiles != _appSettings.IncludePptFiles ||
            recentFolder.IncludePptxFiles != _appSettings.IncludePptxFiles ||
            recentFolder.IncludeOdtFiles != _appSettings.IncludeOdtFiles ||
            recentFolder.IncludeOdsFiles != _appSettings.IncludeOdsFiles ||
            recentFolder.IncludeWpdFiles != _appSettings.IncludeWpdFiles ||
            recentFolder.IncludePdfFiles != _appSettings.IncludePdfFiles ||
            recentFolder.IncludeWordFiles != _appSettings.IncludeWordFiles ||
            recentFolder.IncludeEmailFiles != _appSettings.IncludeEmailFiles ||
            recentFolder.IncludeEpubFiles != _appSettings.IncludeEpubFiles ||
            recentFolder.IncludeWpsWriterFiles != _appSettings.IncludeWpsWriterFiles ||
            recentFolder.IncludeWpsSpreadsheetFiles != _appSettings.IncludeWpsSpreadsheetFiles ||
            recentFolder.IncludeWpsPresentationFiles != _appSettings.IncludeWpsPresentationFiles ||
            recentFolder.IncludeOfdFiles != _appSettings.IncludeOfdFiles ||
            recentFolder.IncludeXmindFiles != _appSettings.IncludeXmindFiles ||
            recentFolder.IncludeCnkiFiles != _appSettings.IncludeCnkiFiles ||
            recentFolder.IncludeAudioFiles != _appSettings.IncludeAudioFiles ||
            recentFolder.IncludeVideoFiles != _appSettings.IncludeVideoFiles ||
            recentFolder.IncludeImageFiles != _appSettings.IncludeImageFiles ||
            recentFolder.IncludeMediaFiles != _appSettings.IncludeMediaFiles ||
            recentFolder.MaxFileSizeMb != _appSettings.MaxFileSizeMb ||
            recentFolder.MaxPdfSizeMb != _appSettings.MaxPdfSizeMb ||
            recentFolder.FreeLimitMetadataVersion < 1 ||
            recentFolder.CachedAsFreeVersion != (appLicense == 0))
        {
            return false;
        }

        // The check is repeated before the disk work, so a cancel during the checks above stops
        // before any file is touched.
        token.ThrowIfCancellationRequested();
        if (!File.Exists(_folderCacheService!.GetCacheFilePath(_cacheDirectory, recentFolder.CacheKey)))
        {
            return false;
        }

        string largeText = L("AvaloniaLoadingCachedTextFrom", folderPath);
        string smallText = L("AvaloniaLoadingCachedText");
        ShowProgressUi(largeText, 0, smallText, isIndeterminate: true);
        UpdateCurrentHistoryProgress(largeText, 0, smallText, true, false);
        UpdateStatus(L("AvaloniaLoadingCachedTextFrom", folderPath));
        var loadStopwatch = Stopwatch.StartNew();
        var loadResult = await Task.Run(() => TryLoadCachedFolderIndex(folderPath, recentFolder, token), token);
        loadStopwatch.Stop();
        // The background load may finish after the user cancels. Checking again keeps a stale
        // result out of App.dicFiles.
        token.ThrowIfCancellationRequested();
        _fileLoadingProgress.IsIndeterminate = false;
        if (!string.IsNullOrWhiteSpace(loadResult.LogMessage))
        {
            LogToFile(loadResult.LogMessage);
        }
        if (loadResult.DeleteCache)
        {
            // The loader can ask for the cache to be removed. This happens even when nothing was
            // loaded, so a bad file is not tried again next time.
            DeleteFolderCache(folderPath);
        }
        if (!loadResult.Loaded)
        {
            return false;
        }

        // The list is replaced only after a successful load, so a failed load leaves the current
        // files in place.
        App.dicFiles.Clear();
        App.dicFiles.AddRange(loadResult.Files);
        // Older entries may store 0 here. In that case the loaded file count is used as the
        // enumerated total.
        int totalEnumeratedCount = recentFolder.TotalEnumeratedFilesCount > 0
            ? recentFolder.TotalEnumeratedFilesCount
            : loadResult.Files.Count;
        fileLoader.SetCachedFolderState(
            loadResult.Files.Count,
            totalEnumeratedCount,
            recentFolder.MaxFilesReached,
            isFreeVersionLimitReached: appLicense == 0 && recentFolder.FreeVersionLimitReached,
            FormatElapsedTime(loadStopwatch.Elapsed));
        RefreshRecentFoldersCombo(folderPath);
        return true;
    }

    private async Task<bool> SaveFolderIndexAsync(string folderPath, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || _folderCacheService == null || _settingsService == null)
        {
            return false;
        }

        string cacheKey = FindRecentFolder(folderPath)?.CacheKey;
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            // A new key is made only when this folder has no entry yet. An existing folder keeps
            // its key, so the old cache file is overwritten instead of left behind.
            cacheKey = FolderCacheIndex.CreateCacheKey(DateTime.Now);
        }

        // The list is copied so the background save gets a stable set even if App.dicFiles is
        // refilled during the save.
        var filesSnapshot = App.dicFiles.ToList();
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
        int savedFilesCount = filesSnapshot.Count;

        try
        {
            // The total is never smaller than the saved count. If the loader's count is behind,
            // for example 0 against 120 saved files, the counter still shows 120 of 120.
            string largeText = BuildFilesCounterText(savedFilesCount, Math.Max(fileLoader.filesCount, savedFilesCount));
            ShowProgressUi(L("AvaloniaSavingCachedText"), 100, largeText, isIndeterminate: true);
            UpdateCurrentHistoryProgress(L("AvaloniaSavingCachedText"), 100, largeText, true, false);
            // Everything the lambda reads is copied into locals first, so the background save
            // never touches _appSettings or the checkbox while the user changes them.
            await Task.Run(() => _folderCacheService!.Save(_cacheDirectory, cacheKey, folderPath, new FolderCacheIndex
            {
                IncludeSubfolders = includeSubfolders,
                IncludeTextFiles = includeTextFiles,
                IncludeRtfFiles = includeRtfFiles,
                IncludeDocFiles = includeDocFiles,
                IncludeDocxFiles = includeDocxFiles,
                IncludeXlsFiles = includeXlsFiles,
                IncludeXlsxFiles = includeXlsxFiles,
                IncludePptFiles = includePptFiles,
                IncludePptxFiles = includePptxFiles,
                IncludeOdtFiles = includeOdtFiles,
                IncludeOdsFiles = includeOdsFiles,
                IncludeWpdFiles = includeWpdFiles,
                IncludePdfFiles = includePdfFiles,
                IncludeWordFiles = includeWordFiles,
                IncludeEmailFiles = includeEmailFiles,
                IncludeEpubFiles = includeEpubFiles,
                IncludeWpsWriterFiles = includeWpsWriterFiles,
                IncludeWpsSpreadsheetFiles = includeWpsSpreadsheetFiles,
                IncludeWpsPresentationFiles = includeWpsPresentationFiles,
                IncludeOfdFiles = includeOfdFiles,
                IncludeXmindFiles = includeXmindFiles,
                IncludeCnkiFiles = includeCnkiFiles,
                IncludeAudioFiles = includeAudioFiles,
                IncludeVideoFiles = includeVideoFiles,
                IncludeImageFiles = includeImageFiles,
                IncludeMediaFiles = includeMediaFiles,
                MaxFileSizeMb = maxFileSizeMb,
                MaxPdfSizeMb = maxPdfSizeMb,
                FreeLimitMetadataVersion = FolderCacheIndex.CurrentFreeLimitMetadataVersion,
                CachedAsFreeVersion = appLicense == 0,
                FreeVersionLimitReached = fileLoader.isFreeVersionLimitReached,
                MaxFilesReached = fileLoader.MaxFilesReached == StatusMaxFilesReached,
                TotalEnumeratedFilesCount = Math.Max(fileLoader.filesCount, savedFilesCount),
                Files = filesSnapshot
            }), token);
            token.ThrowIfCancellationRequested();
            // This records the same settings written into the cache file, plus format version 6.
            // The checks in TryLoadCachedFolderIndexAsync compare against this record. If the two
            // paths disagree, every later load will miss the cache.
            _settingsService!.AddOrUpdateRecentFolder(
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
                6,
                appLicense == 0,
                fileLoader.isFreeVersionLimitReached,
                fileLoader.MaxFilesReached == 1,
                Math.Max(fileLoader.filesCount, savedFilesCount),
                GetSecurityScopedBookmarkId(folderPath));
            _settingsService.Save(_appSettings);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed to the caller and does not count as a failed save, so the
            // cache file is not deleted here.
            throw;
        }
        catch (OutOfMemoryException ex)
        {
            LogToFile("Could not save folder cache for " + folderPath + " because memory was exhausted: " + ex.Message);
            // A partly written cache file is removed so the next load does not try to read it.
            TryDeleteCacheFile(cacheKey);
            return false;
        }
        catch (Exception ex)
        {
            LogToFile("Could not save folder cache for " + folderPath + ": " + ex.Message);
            TryDeleteCacheFile(cacheKey);
            return false;
        }
    }
}
