/*
 * Keeps a folder's file index in a cache on disk and drives the main and context HTML panes along
 * with their back/forward history. When a folder is opened, TryLoadFolderFromCacheAsync checks the
 * stored recent-folder entry against the current settings. It then reads the cache on a worker
 * thread through LoadCachedFolderInBackground and IsCachedFolderUsable, and refills App.dicFiles.
 * After a fresh scan, SaveFolderCacheAsync writes the cache and records it. Page changes go
 * through historyList and historyCounter, and each context-pane change writes its state back into
 * the current entry so that Back and Forward can restore both panes. DisplayFragmentContext finds
 * a search fragment inside the full file text and marks it for scrolling.
 */
using System.Text;
using System.Web;
using Avalonia.Controls;
using TormeRa.Cache;
using TormeRa;

namespace ValsaTec;

public partial class MainWindow
{
    /// <summary>
    /// Copies the subfolder checkbox and each file-type switch into fileLoader.
    /// TryLoadFolderFromCacheAsync compares the same switches against the stored entry, so a switch
    /// added here without a matching check there would let a cache built under other settings be
    /// accepted.
    /// </summary>
    private void ConfigureFileLoaderFromSettings()
    {
        // A missing checkbox counts as false, because a null IsChecked is not equal to true.
        fileLoader.includeSubfolders = _checkIncludeSubfolders?.IsChecked == true;
        fileLoader.includeTextFiles = _appSettings.IncludeTextFiles;
        fileLoader.includeRtfFiles = _appSettings.IncludeRtfFiles;
        fileLoader.includeDocFiles = _appSettings.IncludeDocFiles;
        fileLoader.includeDocxFiles = _appSettings.IncludeDocxFiles;
        fileLoader.includeXlsFiles = _appSettings.IncludeXlsFiles;
        fileLoader.includeXlsxFiles = _appSettings.IncludeXlsxFiles;
        fileLoader.includePptFiles = _appSettings.IncludePptFiles;
        fileLoader.includePptxFiles = _appSettings.IncludePptxFiles;
        fileLoader.includeOdtFiles = _appSettings.IncludeOdtFiles;
        fileLoader.includeOdsFiles = _appSettings.IncludeOdsFiles;
        fileLoader.includeWpdFiles = _appSettings.IncludeWpdFiles;
        fileLoader.includePdfFiles = _appSettings.IncludePdfFiles;
        fileLoader.includeWordFiles = _appSettings.IncludeWordFiles;
        fileLoader.includeEmailFiles = _appSettings.IncludeEmailFiles;
        fileLoader.includeEpubFiles = _appSettings.IncludeEpubFiles;
        fileLoader.includeWpsWriterFiles = _appSettings.IncludeWpsWriterFiles;
        fileLoader.includeWpsSpreadsheetFiles = _appSettings.IncludeWpsSpreadsheetFiles;
        fileLoader.includeWpsPresentationFiles = _appSettings.IncludeWpsPresentationFiles;
        fileLoader.includeOfdFiles = _appSettings.IncludeOfdFiles;
        fileLoader.includeXmindFiles = _appSettings.IncludeXmindFiles;
        fileLoader.includeCnkiFiles = _appSettings.IncludeCnkiFiles;
        fileLoader.includeAudioFiles = _appSettings.IncludeAudioFiles;
        fileLoader.includeVideoFiles = _appSettings.IncludeVideoFiles;
        fileLoader.includeImageFiles = _appSettings.IncludeImageFiles;
        fileLoader.includeMediaFiles = _appSettings.IncludeMediaFiles;
        // A limit of zero or less falls back to 100 MB. For example, 0 gives 100 and 250 stays
        // 250. The cache check compares the raw setting, not this fallback value.
        fileLoader.maxFileSizeMb = _appSettings.MaxFileSizeMb > 0 ? _appSettings.MaxFileSizeMb : 100;
        fileLoader.maxPdfSizeMb = _appSettings.MaxPdfSizeMb > 0 ? _appSettings.MaxPdfSizeMb : 100;
    }

    /// <summary>
    /// Returns true only when the saved index was loaded and applied. On false, the caller reads
    /// the folder from disk. A missing entry, zero files, no cache key, a cache format version
    /// other than 6, or settings that changed since the save all mean a rebuild; for no key or
    /// another version the old cache and its recent-folder entry are removed first. Cancellation is rethrown and never treated as a rebuild.
    /// </summary>
    private async Task<bool> TryLoadFolderFromCacheAsync(string folderPath, CancellationToken token)
    {
        // The match on the folder path ignores case. See FindRecentFolder.
        AvaloniaRecentFolder recentFolder = FindRecentFolder(folderPath);
        // With no entry, or a recorded count of zero or less, nothing is deleted. The caller
        // simply scans the folder.
        if (recentFolder == null || recentFolder.FilesCount <= 0)
        {
            return false;
        }

        // When the key is blank, DeleteFolderCache returns at once. In practice only a
        // format-version mismatch removes the cache files and the settings entry here.
        if (string.IsNullOrWhiteSpace(recentFolder.CacheKey) || recentFolder.CacheFormatVersion != FolderCacheSerializer.CurrentFormatVersion)
        {
            DeleteFolderCache(folderPath);
            // Progress is set to 1% so the UI shows at once that a rebuild has started.
            ProgressBarStep(1);
            UpdateStatus("Rebuilding cache for " + folderPath + " with live progress. If we don't build cache, every search would take 30-100 seconds, depending on file count.");
            return false;
        }

        // Any difference between the stored entry and the current settings rejects the cache, so
        // the folder is read from disk and saved again. This covers the subfolder flag, every
        // file-type switch, both size limits and the license state.
        if (recentFolder.IncludeSubfolders != (_checkIncludeSubfolders?.IsChecked == true) ||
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
            // Unlike the version case, a settings mismatch leaves the stored cache files and
            // recent-folder entry as they are.
            return false;
        }

        try
        {
            // The token goes to Task.Run and also to the worker. A token that is already canceled
            // stops the task from starting, and the worker checks the token again before and after
            // reading.
            CachedFolderLoadResult loadResult = await Task.Run(() => LoadCachedFolderInBackground(folderPath, recentFolder.CacheKey, recentFolder.FilesCount, token), token);
            if (!loadResult.Loaded)
            {
                // The worker sets DeleteCache when it read the cache and found it broken or
                // unusable. The files and the entry are then removed, so the next open cannot pick
                // them up again.
                if (loadResult.DeleteCache)
                {
                    LogToFile(loadResult.LogMessage);
                    DeleteFolderCache(folderPath);
                }

                // With this flag at 1, progress moves to 1% and the status says a live rebuild
                // follows. Otherwise only the message is shown. Both branches report false so the
                // folder is read from disk.
                if (INDEX_FOLDER_AT_APP_START == 1)
                {
                    ProgressBarStep(1);
                    UpdateStatus(loadResult.LogMessage + " with live progress.");
                    return false;
                }

                UpdateStatus(loadResult.LogMessage);

                return false;
            }

            // The cached files refill the shared file list in place, so the loader and the search
            // engine keep seeing the same list. Earlier results and keywords are cleared so they
            // cannot refer to files that are no longer listed.
            App.dicFiles.Clear();
            App.dicFiles.AddRange(loadResult.Files);
            searchResult.Clear();
            _loadedKeywordsList.Clear();
            ShowLoadedFilesContent();

            // The bar is set to 100% before CompleteProgressUi, so the finished state shows a full
            // bar.
            ProgressBarStep(100);
            CompleteProgressUi(
                L("AvaloniaProgressFilesReady", new object[] { BuildFilesCounterText(fileLoader.FilesProcessedCount, fileLoader.filesCount) }),
                L("AvaloniaProgressCacheLoaded"));
            // Stores the finished progress, with isComplete true, in the current history entry.
            // Going Back and then Forward to it shows the completed state instead of a running
            // bar.
            UpdateCurrentHistoryProgress(
                L("AvaloniaProgressFilesReady", new object[] { BuildFilesCounterText(fileLoader.FilesProcessedCount, fileLoader.filesCount) }),
                progressPercent,
                L("AvaloniaProgressCacheLoaded"),
                false,
                true);
            // The task is discarded and not awaited. Its result, and any exception it ends with,
            // are not observed here, and this method returns true at once.
            _ = SaveRecentFolderIndexCacheAsync(folderPath, token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller unchanged, so a canceled open is never mistaken for
            // a broken cache that needs a rebuild.
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected failures on this side log the error and fall back to a disk scan. The
            // cache is not deleted here; the worker only deletes on failures inside its own read.
            LogToFile("Could not load cached folder data for " + folderPath + ": " + ex.Message);
            UpdateStatus("Could not load cached folder data. Rebuilding.");
            return false;
        }
    }

    /// <summary>
    /// Runs off the UI thread. Every failure except cancellation is turned into a NotLoaded result
    /// with deleteCache set, rather than an exception. The caller can then decide whether to delete
    /// the cache and what to show, back on its own context.
    /// </summary>
    private CachedFolderLoadResult LoadCachedFolderInBackground(string folderPath, string cacheKey, int expectedFilesCount, CancellationToken token)
    {
        try
        {
            // Checking before the read avoids starting a load that could be large when the open
            // has already been canceled.
            token.ThrowIfCancellationRequested();

            // 1073741824 bytes is 1 GiB and 20971520 is 20 × 1024 × 1024.
            // TryLoadPreviousFilesForReloadAsync uses the same option values, so both paths accept
            // and reject the same caches.
            List<FileData> cachedFiles = _folderCacheService.LoadValidated(
                _cacheDirectory,
                cacheKey,
                new FolderCacheLoadOptions
                {
                    RequireCurrentVersion = true,
                    MaxCacheFileSizeBytes = 1073741824L,
                    MaxFileContentLength = 20971520,
                    MaxTextFileSizeMb = _appSettings.MaxFileSizeMb > 0 ? _appSettings.MaxFileSizeMb : 100
                });

            // A second check after the read ensures that a load canceled meanwhile never replaces
            // App.dicFiles.
            token.ThrowIfCancellationRequested();

            // The count must match the entry exactly and every file needs a path. For example, 120
            // expected and 119 read counts as unusable, and the cache is deleted.
            if (!IsCachedFolderUsable(expectedFilesCount, cachedFiles))
            {
                return CachedFolderLoadResult.NotLoaded(
                    deleteCache: true,
                    logMessage: "Cached folder data is not usable for " + folderPath + ". Reloading folder.");
            }

            return CachedFolderLoadResult.LoadedFromCache(cachedFiles);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any read or parse error marks the cache for deletion. The message ends with
            // "Rebuilding cache." because the caller scans the folder afterwards.
            return CachedFolderLoadResult.NotLoaded(
                deleteCache: true,
                logMessage: "Could not load cached folder data for " + folderPath + ": " + ex.Message + ". Rebuilding cache.");
        }
    }

    /// <summary>
    /// Returns the files saved earlier for a folder, or null. Unlike TryLoadFolderFromCacheAsync,
    /// it does not compare the settings, the recorded count or IsCachedFolderUsable. It needs only
    /// a key and the current format version, and it returns what LoadValidated gives.
    /// </summary>
    private async Task<IReadOnlyList<FileData>> TryLoadPreviousFilesForReloadAsync(string folderPath, CancellationToken token)
    {
        AvaloniaRecentFolder recentFolder = FindRecentFolder(folderPath);
        if (recentFolder == null || string.IsNullOrWhiteSpace(recentFolder.CacheKey) || recentFolder.CacheFormatVersion != FolderCacheSerializer.CurrentFormatVersion)
        {
            return null;
        }

        try
        {
            // The options match those in LoadCachedFolderInBackground. If one set changes without
            // the other, the two paths would disagree on which caches are valid.
            return await Task.Run(() => _folderCacheService.LoadValidated(
                _cacheDirectory,
                recentFolder.CacheKey,
                new FolderCacheLoadOptions
                {
                    RequireCurrentVersion = true,
                    MaxCacheFileSizeBytes = 1073741824L,
                    MaxFileContentLength = 20971520,
                    MaxTextFileSizeMb = _appSettings.MaxFileSizeMb > 0 ? _appSettings.MaxFileSizeMb : 100
                }), token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogToFile("Could not load previous cached files for reload from " + folderPath + ": " + ex.Message);
            // A failed read removes the cache and its recent-folder entry, so the next open
            // rebuilds instead of failing the same way. Cancellation is excluded by the filter and
            // propagates.
            DeleteFolderCache(folderPath);
            return null;
        }
    }

    /// <summary>
    /// A null list, a count different from the one recorded at save time, or any null entry or
    /// blank path makes the whole cache unusable. An empty list with an expected count of 0 would
    /// pass, but TryLoadFolderFromCacheAsync already rejects entries with zero files.
    /// </summary>
    private bool IsCachedFolderUsable(int expectedFilesCount, List<FileData> cachedFiles)
    {
        if (cachedFiles == null)
        {
            return false;
        }

        if (expectedFilesCount != cachedFiles.Count)
        {
            return false;
        }

        foreach (FileData file in cachedFiles)
        {
            if (file == null || string.IsNullOrWhiteSpace(file.filePath))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns early when this exact path was the last one saved and its cache file still exists.
    /// The path comparison uses ordinal equality and is case-sensitive, unlike the case-insensitive
    /// FindRecentFolder.
    /// </summary>
    private async Task<bool> SaveFolderCacheAsync(string folderPath, CancellationToken token)
    {
        if (lastCachedFolderPath == folderPath && File.Exists(CacheFolderFilePath(folderPath)))
        {
            return true;
        }

        // The key is computed from the folder path each time rather than read from the
        // recent-folder entry.
        string cacheKey = CacheKeyForFolder(folderPath);

        try
        {
            // ToList runs inside the worker lambda, so the service writes from a copy of
            // App.dicFiles taken when the task starts rather than from the shared list itself.
            FolderCacheSaveResult saveResult = await Task.Run(() => _folderCacheService.Save(
                _cacheDirectory,
                cacheKey,
                App.dicFiles.ToList(),
                new FolderCacheSaveOptions
                {
                    MetadataOnly = false,
                    MaxFilesPerCacheShard = FolderCacheService.DefaultMaxFilesPerShard,
                    MaxCachedContentCharacters = FolderCacheService.DefaultMaxCachedContentCharacters,
                    MaxMemoryBufferedCacheBytes = FolderCacheService.DefaultMaxMemoryBufferedCacheBytes
                }), token);
            // A save that reports zero or fewer bytes counts as failed. Any files under the key
            // are removed, and neither the entry nor lastCachedFolderPath changes.
            if (saveResult.TotalBytes <= 0)
            {
                TryDeleteCacheFile(cacheKey);
                return false;
            }

            // lastCachedFolderPath is set only after the entry has been updated. The early return
            // above is then used only once a save has really succeeded.
            UpdateRecentFolderCacheInfo(folderPath, cacheKey, saveResult.FileCount, saveResult.TotalBytes);
            lastCachedFolderPath = folderPath;
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Removes whatever part of the cache was written before the failure, so a half-written
            // cache is never found by key later.
            TryDeleteCacheFile(cacheKey);
            LogToFile("Could not save cached folder data for " + folderPath + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// All exceptions are swallowed. This cleanup runs inside catch blocks and must not throw a
    /// second exception there. A blank key skips the call.
    /// </summary>
    private void TryDeleteCacheFile(string cacheKey)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(cacheKey))
            {
                _folderCacheService.Delete(_cacheDirectory, cacheKey);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes the cache files first, then removes the entry and saves the settings, so later
    /// lookups by path no longer find a key for files that are gone. A missing entry or blank key
    /// does nothing.
    /// </summary>
    private void DeleteFolderCache(string folderPath)
    {
        AvaloniaRecentFolder recentFolder = FindRecentFolder(folderPath);
        if (recentFolder == null || string.IsNullOrWhiteSpace(recentFolder.CacheKey))
        {
            return;
        }

        _folderCacheService.Delete(_cacheDirectory, recentFolder.CacheKey);
        _appSettings.RecentFolders.Remove(recentFolder);
        _settingsService.Save(_appSettings);
    }

    /// <summary>
    /// The first matching entry wins if the list holds the same path twice in different letter
    /// case.
    /// </summary>
    private AvaloniaRecentFolder FindRecentFolder(string folderPath)
    {
        return _appSettings.RecentFolders.FirstOrDefault(folder => string.Equals(folder.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// _updatingFolderSelection is true only while the selection is set from code, and false again
    /// right after.
    /// </summary>
    private void RefreshRecentFoldersCombo(string selectedFolder)
    {
        LoadRecentFolders();
        _updatingFolderSelection = true;
        SetSelectedFolderComboPath(selectedFolder);
        _updatingFolderSelection = false;
    }

    /// <summary>
    /// Clamps the value, so 150 becomes 100 and -5 becomes 0. progressWidth is twice the percent
    /// and therefore ranges from 0 to 200. The current history entry is updated as still running,
    /// with isComplete false.
    /// </summary>
    private void ProgressBarStep(int percent)
    {
        progressPercent = Math.Clamp(percent, 0, 100);
        progressWidth = progressPercent * 2;

        _fileLoadingProgress.Minimum = 0;
        _fileLoadingProgress.Maximum = 100;
        _fileLoadingProgress.Value = progressPercent;
        _progressText.Text = $"{progressPercent}%";
        _progressReady.IsVisible = true;
        _progressReady.Text = BuildFilesCounterText(fileLoader.FilesProcessedCount, fileLoader.filesCount);

        ShowProgressUi(_progressMessage.Text ?? "", progressPercent, _progressReady.Text ?? "", false);
        UpdateCurrentHistoryProgress(_progressMessage.Text ?? "", progressPercent, _progressReady.Text ?? "", false, false);
    }

    /// <summary>
    /// ResultsPerFile falls back to SpotlightPdfPreviewPageLimit when the setting is zero or less.
    /// LoadedKeywords is a new list, so later clears of _loadedKeywordsList, such as a cache load,
    /// do not change options already built.
    /// </summary>
    private SearchOptions CreateSearchOptions()
    {
        var options = new SearchOptions
        {
            CaseSensitive = _checkCaseSensitive?.IsChecked == true,
            MatchWord = _checkMatchWord?.IsChecked == true,
            ExactPhrase = _checkExactPhrase?.IsChecked == true,
            SearchInFileNames = _checkSearchFileNames?.IsChecked == true,
            RankOrder = GetRankOrder(),
            ResultsPerFile = _appSettings.ResultsPerFile > 0 ? _appSettings.ResultsPerFile : SpotlightPdfPreviewPageLimit,
            IsFreeVersionLimitReached = fileLoader.isFreeVersionLimitReached,
            ScalingLevel = 1,
            FileEnumerationOptions = CreateFileEnumerationOptions(),
            LoadedKeywords = new List<string>(_loadedKeywordsList)
        };

        return options;
    }

    /// <summary>
    /// Combo index 1 maps to 1 and index 2 maps to 2. Index 0, a missing combo (read as 0) and any
    /// other index all map to 3.
    /// </summary>
    private int GetRankOrder()
    {
        int selectedIndex = _comboOrderBy?.SelectedIndex ?? 0;
        switch (selectedIndex)
        {
            case 1:
                return 1;
            case 2:
                return 2;
            default:
                return 3;
        }
    }

    /// <summary>
    /// Builds the enumeration filter from the same checkbox and settings used for the loader. The
    /// text extensions come from fileLoader, so both use one extension list.
    /// </summary>
    private FileEnumerationOptions CreateFileEnumerationOptions()
    {
        return new FileEnumerationOptions
        {
            IncludeSubfolders = _checkIncludeSubfolders?.IsChecked == true,
            IncludeText = _appSettings.IncludeTextFiles,
            IncludeRtf = _appSettings.IncludeRtfFiles,
            IncludeDoc = _appSettings.IncludeDocFiles,
            IncludeDocx = _appSettings.IncludeDocxFiles,
            IncludeXls = _appSettings.IncludeXlsFiles,
            IncludeXlsx = _appSettings.IncludeXlsxFiles,
            IncludePpt = _appSettings.IncludePptFiles,
            IncludePptx = _appSettings.IncludePptxFiles,
            IncludeOdt = _appSettings.IncludeOdtFiles,
            IncludeOds = _appSettings.IncludeOdsFiles,
            IncludeWpd = _appSettings.IncludeWpdFiles,
            IncludePdf = _appSettings.IncludePdfFiles,
            IncludeEmailFiles = _appSettings.IncludeEmailFiles,
            IncludeEpub = _appSettings.IncludeEpubFiles,
            IncludeWpsWriter = _appSettings.IncludeWpsWriterFiles,
            IncludeWpsSpreadsheet = _appSettings.IncludeWpsSpreadsheetFiles,
            IncludeWpsPresentation = _appSettings.IncludeWpsPresentationFiles,
            IncludeOfd = _appSettings.IncludeOfdFiles,
            IncludeXmind = _appSettings.IncludeXmindFiles,
            IncludeCnki = _appSettings.IncludeCnkiFiles,
            IncludeAudio = _appSettings.IncludeAudioFiles,
            IncludeVideo = _appSettings.IncludeVideoFiles,
            IncludeImage = _appSettings.IncludeImageFiles,
            TextFileExtensions = fileLoader.textFileExtensions
        };
    }

    /// <summary>
    /// Disposing the old source does not cancel it. Work still holding the old token keeps running,
    /// and only the new source stays in ctSource for later cancellation.
    /// </summary>
    private CancellationToken ResetCancellationToken()
    {
        ctSource?.Dispose();
        ctSource = new CancellationTokenSource();
        cancellationToken = ctSource.Token;
        return cancellationToken;
    }

    public void ChangeHtml(string html)
    {
        ChangeMainHtml(html, false);
    }

    /// <summary>
    /// The help page is passed as help only when UseLinuxHelpRenderer is set. Otherwise it is shown
    /// like a normal page.
    /// </summary>
    private void ChangeHelpHtml(string html)
    {
        ChangeMainHtml(html, false, UseLinuxHelpRenderer);
    }

    private void ChangeSearchResultsHtml(string html)
    {
        ChangeMainHtml(html, true);
    }

    /// <summary>
    /// Works like browser history. When the counter is not at the last entry, the forward entries
    /// are dropped first. For example, with 5 entries and the counter at 2, RemoveRange(3, 2)
    /// removes indices 3 and 4. The add then gives a count of 4 and a counter of 3.
    /// </summary>
    private void ChangeMainHtml(string html, bool isSearchResults, bool isHelp = false)
    {
        html = BuildMainHtml(html);

        if (historyCounter < historyList.Count - 1)
        {
            historyList.RemoveRange(historyCounter + 1, historyList.Count - historyCounter - 1);
        }

        // The new entry also captures the current context pane, so Back shows both panes as they
        // were.
        historyList.Add(CreateNavigationEntry(html, isSearchResults, isHelp));
        historyCounter = historyList.Count - 1;
        UpdateHistoryButtons();
        // Progress is hidden before the page is shown so the overlay cannot cover new content.
        HideProgressUi();
        ShowMainHtml(html, isSearchResults, isHelp);
    }

    /// <summary>
    /// Leaves the history untouched, so the current entry still holds its earlier HTML. Back and
    /// Forward never return to this page, and it always goes through Text, not the special panels.
    /// </summary>
    private void ChangeHtmlWithoutHistory(string html)
    {
        HideProgressUi();
        _htmlContent.Text = BuildMainHtml(html);
    }

    /// <summary>
    /// Overwrites the current entry in place and resets it to a plain page, so redisplaying it
    /// shows this HTML instead of a progress bar. The context fields stay as they were. With an
    /// empty or out-of-range history, a new entry is appended instead.
    /// </summary>
    private void ReplaceCurrentHistoryHtml(string html)
    {
        string mainHtml = BuildMainHtml(html);

        if (historyCounter >= 0 && historyCounter < historyList.Count)
        {
            NavigationEntry entry = historyList[historyCounter];
            entry.MainHtml = mainHtml;
            entry.IsSearchResults = false;
            entry.IsHelp = false;
            entry.IsProgress = false;
            entry.ProgressMessage = "";
            entry.ProgressDetail = "";
            entry.ProgressPercent = 100;
            entry.ProgressIsIndeterminate = false;
            entry.ProgressIsComplete = false;
        }
        else
        {
            historyList.Add(CreateNavigationEntry(mainHtml));
            historyCounter = historyList.Count - 1;
        }

        HideProgressUi();
        _htmlContent.Text = mainHtml;
        UpdateHistoryButtons();
    }

    /// <summary>
    /// Wraps the body in a div with a maximum width of 1024 pixels, between the shared header and
    /// footer.
    /// </summary>
    private string BuildMainHtml(string html)
    {
        return htmlHeader
            + "<div class='main' id='main' style='width:auto; max-width:1024px;'>"
            + html
            + htmlFooter;
    }

    /// <summary>
    /// Help takes priority over search results. A panel that does not implement the matching
    /// interface gets the HTML through its Text property.
    /// </summary>
    private void ShowMainHtml(string html, bool isSearchResults, bool isHelp)
    {
        if (isHelp && _htmlContent is ITormeRaHelpPanel helpPanel)
        {
            helpPanel.ShowHelpHtml(html);
        }
        else if (isSearchResults && _htmlContent is ITormeRaSearchResultsPanel searchResultsPanel)
        {
            searchResultsPanel.ShowSearchResultsHtml(html);
        }
        else
        {
            _htmlContent.Text = html;
        }
    }

    /// <summary>
    /// A null body is stored as an empty string. The context fields copy the pane's current state
    /// so DisplayHistoryEntry can restore it later.
    /// </summary>
    private NavigationEntry CreateNavigationEntry(string mainHtml, bool isSearchResults = false, bool isHelp = false)
    {
        return new NavigationEntry
        {
            MainHtml = mainHtml ?? "",
            IsSearchResults = isSearchResults,
            IsHelp = isHelp,
            ContextIsHelp = _currentContextIsHelp,
            ContextHtml = _currentContextHtml,
            ContextTitle = _contextTitle?.Text ?? "",
            ContextHeaderVisible = _contextHeader?.IsVisible == true,
            HelpPageLoadedInContext = _helpPageLoadedInContext,
            ContextIsDocumentText = _currentContextIsDocumentText,
            ContextScrollElementId = _pendingContextScrollElementId
        };
    }

    /// <summary>
    /// Does nothing when the counter is outside the list, for example -1 before the first page. A
    /// null scroll id is stored as empty.
    /// </summary>
    private void UpdateCurrentHistoryContext(string scrollToElementId = "")
    {
        if (historyCounter < 0 || historyCounter >= historyList.Count)
        {
            return;
        }

        NavigationEntry entry = historyList[historyCounter];
        entry.ContextHtml = _currentContextHtml;
        entry.ContextTitle = _contextTitle?.Text ?? "";
        entry.ContextHeaderVisible = _contextHeader?.IsVisible == true;
        entry.HelpPageLoadedInContext = _helpPageLoadedInContext;
        entry.ContextIsDocumentText = _currentContextIsDocumentText;
        entry.ContextIsHelp = _currentContextIsHelp;
        entry.ContextScrollElementId = scrollToElementId ?? "";
    }

    /// <summary>
    /// Marks the current entry as a progress view and clears the search and help flags.
    /// Redisplaying it then shows the progress UI and not its stored HTML.
    /// </summary>
    private void UpdateCurrentHistoryProgress(string message, int percent, string detail = "", bool isIndeterminate = false, bool isComplete = false)
    {
        if (historyCounter < 0 || historyCounter >= historyList.Count)
        {
            return;
        }

        NavigationEntry entry = historyList[historyCounter];
        entry.IsProgress = true;
        entry.IsSearchResults = false;
        entry.IsHelp = false;
        entry.ProgressMessage = message ?? "";
        entry.ProgressDetail = detail ?? "";
        entry.ProgressPercent = Math.Clamp(percent, 0, 100);
        entry.ProgressIsIndeterminate = isIndeterminate;
        entry.ProgressIsComplete = isComplete;
    }

    /// <summary>
    /// For progress entries the overlay is shown again, either completed or with its percent. The
    /// entry's HTML is put underneath only when UseNativeProgressOverlay is set. The context pane
    /// is restored in both cases before the buttons are updated.
    /// </summary>
    private void DisplayHistoryEntry(NavigationEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        if (entry.IsProgress)
        {
            if (UseNativeProgressOverlay)
            {
                _htmlContent.Text = entry.MainHtml;
            }

            if (entry.ProgressIsComplete)
            {
                CompleteProgressUi(entry.ProgressMessage, entry.ProgressDetail);
            }
            else
            {
                ShowProgressUi(entry.ProgressMessage, entry.ProgressPercent, entry.ProgressDetail, entry.ProgressIsIndeterminate);
            }
        }
        else
        {
            HideProgressUi();
            ShowMainHtml(entry.MainHtml, entry.IsSearchResults, entry.IsHelp);
        }

        RestoreContextFromHistory(entry);
        UpdateHistoryButtons();
    }

    /// <summary>
    /// Fields are restored before the panel is drawn, and the scroll comes after drawing, because
    /// the target element must exist first. Unlike the Change…ContextHtml methods, this leaves
    /// _pendingContextScrollElementId set.
    /// </summary>
    private void RestoreContextFromHistory(NavigationEntry entry)
    {
        _currentContextHtml = entry.ContextHtml ?? "";
        _pendingContextScrollElementId = entry.ContextScrollElementId ?? "";
        _helpPageLoadedInContext = entry.HelpPageLoadedInContext;
        _currentContextIsDocumentText = entry.ContextIsDocumentText;
        _currentContextIsHelp = entry.ContextIsHelp;

        if (_contextHeader != null)
        {
            _contextHeader.IsVisible = entry.ContextHeaderVisible;
        }

        if (_contextTitle != null)
        {
            _contextTitle.Text = entry.ContextTitle ?? "";
        }

        if (_contextHtmlContent != null)
        {
            ShowContextHtml(_currentContextHtml, _currentContextIsDocumentText, _currentContextIsHelp);

            if (!string.IsNullOrEmpty(_pendingContextScrollElementId))
            {
                _contextHtmlContent.ScrollToElement(_pendingContextScrollElementId);
            }
        }
    }

    /// <summary>
    /// Back needs an entry before the current one, and Forward needs one after it. With 3 entries
    /// and the counter at 1, both are on; at 2 only Back is on. An empty history, with the counter
    /// at -1, turns both off.
    /// </summary>
    private void UpdateHistoryButtons()
    {
        bool backEnabled = historyCounter > 0;
        bool forwardEnabled = historyCounter >= 0 && historyCounter < historyList.Count - 1;

        SetNavigationButtonState(_btnBack, backEnabled);
        SetNavigationButtonState(_btnForward, forwardEnabled);

        if (_menuBack != null)
        {
            _menuBack.IsEnabled = backEnabled;
        }

        if (_menuForward != null)
        {
            _menuForward.IsEnabled = forwardEnabled;
        }

        if (_nativeBackMenuItem != null)
        {
            _nativeBackMenuItem.IsEnabled = backEnabled;
        }

        if (_nativeForwardMenuItem != null)
        {
            _nativeForwardMenuItem.IsEnabled = forwardEnabled;
        }
    }

    /// <summary>
    /// Gives the first and third columns equal star widths. The middle column, index 1, is left as
    /// it is, and grids with fewer than three columns are skipped.
    /// </summary>
    private void ResetResultPanelColumnsToHalf()
    {
        if (_resultsGrid?.ColumnDefinitions == null || _resultsGrid.ColumnDefinitions.Count < 3)
        {
            return;
        }

        _resultsGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        _resultsGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Besides IsEnabled, a disabled button also stops hit testing and is drawn at 0.55 opacity.
    /// </summary>
    private static void SetNavigationButtonState(Button button, bool enabled)
    {
        if (button == null)
        {
            return;
        }

        button.IsEnabled = enabled;
        button.IsHitTestVisible = enabled;
        button.Opacity = enabled ? 1.0 : 0.55;
    }

    /// <summary>
    /// Shows ordinary context HTML. Empty HTML clears the panel and stores an empty context in the
    /// current entry. Otherwise the body gets side margins, the view scrolls to the requested id,
    /// and the id is saved in history before the pending value is cleared.
    /// </summary>
    private void ChangeContextHtml(string html, string scrollToElementId = "")
    {
        if (_contextHtmlContent == null)
        {
            return;
        }

        _currentContextIsDocumentText = false;
        _currentContextIsHelp = false;
        _pendingContextScrollElementId = scrollToElementId ?? "";

        if (string.IsNullOrEmpty(html))
        {
            _currentContextHtml = "";
            _contextHtmlContent.Text = "";
            UpdateCurrentHistoryContext("");
            return;
        }

        _currentContextHtml = htmlHeader
            + "<div class='main' style='width:auto; margin:16px 20px 16px 24px;'>"
            + html
            + htmlFooter;
        ShowContextHtml(_currentContextHtml, false);

        if (!string.IsNullOrEmpty(_pendingContextScrollElementId))
        {
            _contextHtmlContent.ScrollToElement(_pendingContextScrollElementId);
        }

        UpdateCurrentHistoryContext(_pendingContextScrollElementId);
        _pendingContextScrollElementId = "";
    }

    /// <summary>
    /// Same flow as ChangeContextHtml, but the document-text flag sends the HTML to the
    /// document-text panel when it supports that.
    /// </summary>
    private void ChangeDocumentContextHtml(string html, string scrollToElementId = "")
    {
        if (_contextHtmlContent == null)
        {
            return;
        }

        _currentContextIsDocumentText = true;
        _currentContextIsHelp = false;
        _pendingContextScrollElementId = scrollToElementId ?? "";

        if (string.IsNullOrEmpty(html))
        {
            _currentContextHtml = "";
            _contextHtmlContent.Text = "";
            UpdateCurrentHistoryContext("");
            return;
        }

        _currentContextHtml = htmlHeader
            + "<div class='main' style='width:auto; margin:16px 20px 16px 24px;'>"
            + html
            + htmlFooter;
        ShowContextHtml(_currentContextHtml, true);

        if (!string.IsNullOrEmpty(_pendingContextScrollElementId))
        {
            _contextHtmlContent.ScrollToElement(_pendingContextScrollElementId);
        }

        UpdateCurrentHistoryContext(_pendingContextScrollElementId);
        _pendingContextScrollElementId = "";
    }

    /// <summary>
    /// The help flag follows UseLinuxHelpRenderer, so help goes to the help panel only with that
    /// renderer and is otherwise shown as ordinary context HTML.
    /// </summary>
    private void ChangeHelpContextHtml(string html, string scrollToElementId = "")
    {
        if (_contextHtmlContent == null)
        {
            return;
        }

        _currentContextIsDocumentText = false;
        _currentContextIsHelp = UseLinuxHelpRenderer;
        _pendingContextScrollElementId = scrollToElementId ?? "";

        if (string.IsNullOrEmpty(html))
        {
            _currentContextHtml = "";
            _contextHtmlContent.Text = "";
            UpdateCurrentHistoryContext("");
            return;
        }

        _currentContextHtml = htmlHeader
            + "<div class='main' style='width:auto; margin:16px 20px 16px 24px;'>"
            + html
            + htmlFooter;
        ShowContextHtml(_currentContextHtml, false, _currentContextIsHelp);

        if (!string.IsNullOrEmpty(_pendingContextScrollElementId))
        {
            _contextHtmlContent.ScrollToElement(_pendingContextScrollElementId);
        }

        UpdateCurrentHistoryContext(_pendingContextScrollElementId);
        _pendingContextScrollElementId = "";
    }

    /// <summary>
    /// Help is checked before document text. A panel that supports neither interface gets the HTML
    /// through Text.
    /// </summary>
    private void ShowContextHtml(string html, bool isDocumentText, bool isHelp = false)
    {
        if (isHelp && _contextHtmlContent is ITormeRaHelpPanel helpPanel)
        {
            helpPanel.ShowHelpHtml(html);
        }
        else if (isDocumentText && _contextHtmlContent is ITormeRaDocumentTextPanel documentTextPanel)
        {
            documentTextPanel.ShowDocumentTextHtml(html);
        }
        else
        {
            _contextHtmlContent.Text = html;
        }
    }

    /// <summary>
    /// The header is hidden and the title cleared before ChangeContextHtml(""), which records that
    /// empty, hidden state into the current history entry.
    /// </summary>
    private void ClearContextPanel()
    {
        _currentContextFilePath = "";
        _pendingContextScrollElementId = "";
        _helpPageLoadedInContext = false;
        _currentContextIsDocumentText = false;
        _currentContextIsHelp = false;

        if (_contextHeader != null)
        {
            _contextHeader.IsVisible = false;
        }

        if (_contextTitle != null)
        {
            _contextTitle.Text = "";
        }

        ChangeContextHtml("", "");
    }

    /// <summary>
    /// fragmentIndexText is parsed as an integer. A bad number, an unknown file or an index outside
    /// the list returns silently; for example "3" with 2 fragments. _helpPageLoadedInContext has
    /// already been cleared by then.
    /// </summary>
    private void DisplayFragmentContext(string filePath, string fragmentIndexText)
    {
        _helpPageLoadedInContext = false;

        if (!int.TryParse(fragmentIndexText, out int fragmentIndex))
        {
            return;
        }

        if (!searchResult.TryGetValue(filePath, out List<string> fragments))
        {
            return;
        }

        if (fragmentIndex < 0 || fragmentIndex >= fragments.Count)
        {
            return;
        }

        _currentContextFilePath = filePath;

        string fileName = Path.GetFileName(filePath);
        string folderPath = Path.GetDirectoryName(filePath) ?? "";
        // Uses the whole loaded file text, matched by path without regard to case, so the fragment
        // appears in its surroundings. When the file is no longer in App.dicFiles, only the
        // fragment itself is shown.
        string contextText = App.dicFiles.FirstOrDefault(file => string.Equals(file.filePath, filePath, StringComparison.OrdinalIgnoreCase))?.fileContent ?? fragments[fragmentIndex];
        string selectedFragment = fragments[fragmentIndex];
        string contextHtml = BuildContextTextHtml(contextText, selectedFragment);

        if (_contextHeader != null)
        {
            _contextHeader.IsVisible = true;
        }

        if (_contextTitle != null)
        {
            // A blank file name, as for a path ending in a separator, falls back to the localized
            // default title.
            _contextTitle.Text = string.IsNullOrWhiteSpace(fileName) ? L("AvaloniaContextTitle") : fileName;
        }

        StringBuilder sb = new StringBuilder();
        sb.Append("<div class='title' style='font-size:18px; margin-bottom:8px;'>");
        sb.Append("<a href='");
        sb.Append(TormeRaLink.Open(filePath));
        sb.Append("'>");
        sb.Append(HttpUtility.HtmlEncode(fileName));
        sb.Append("</a></div>");

        // The folder link is added only when the path has a directory part. Both names are
        // HTML-encoded before they are inserted.
        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            sb.Append("<div class='file-path' style='margin-bottom:18px; word-break:break-all;'>");
            sb.Append("<a class='file_path_link' href='");
            sb.Append(TormeRaLink.Open(folderPath));
            sb.Append("'>");
            sb.Append(HttpUtility.HtmlEncode(folderPath));
            sb.Append("</a></div>");
        }

        sb.Append("<div class='fragment-text' style='line-height:1.55; white-space:normal;'>");
        sb.Append(contextHtml);
        sb.Append("</div>");

        // SelectedContextFragmentId is the id BuildContextTextHtml gives the marked span, so the
        // pane scrolls to the fragment.
        ChangeDocumentContextHtml(sb.ToString(), SelectedContextFragmentId);
        UpdateStatus(L("AvaloniaStatusContext", fileName));
    }

    /// <summary>
    /// Splits the text into the part before the fragment, the fragment and the part after it, and
    /// highlights each part separately. Only the fragment gets the green span with the scroll id.
    /// For "abc FRAG xyz" the parts are "abc ", "FRAG" and " xyz". If the fragment is not found, no
    /// span is written and there is nothing to scroll to.
    /// </summary>
    private string BuildContextTextHtml(string contextText, string selectedFragment)
    {
        contextText = contextText ?? string.Empty;
        selectedFragment = selectedFragment ?? string.Empty;

        if (!TryFindFragmentBounds(contextText, selectedFragment, out int startIndex, out int length))
        {
            return HighlightSearchWords(contextText);
        }

        var sb = new StringBuilder();
        sb.Append(HighlightSearchWords(contextText.Substring(0, startIndex)));
        sb.Append("<span id='");
        sb.Append(SelectedContextFragmentId);
        sb.Append("' style='color:#008000;'>");
        sb.Append(HighlightSearchWords(contextText.Substring(startIndex, length)));
        sb.Append("</span>");
        sb.Append(HighlightSearchWords(contextText.Substring(startIndex + length)));
        return sb.ToString();
    }

    /// <summary>
    /// Tries three searches in order: an exact ordinal match, then an ordinal match that ignores
    /// case, then a match with whitespace collapsed. The fragment is trimmed first, so surrounding
    /// spaces are never part of the bounds. Empty text or a blank fragment returns false.
    /// </summary>
    private static bool TryFindFragmentBounds(string text, string fragment, out int startIndex, out int length)
    {
        startIndex = -1;
        length = 0;

        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(fragment))
        {
            return false;
        }

        string trimmedFragment = fragment.Trim();
        int exactIndex = text.IndexOf(trimmedFragment, StringComparison.Ordinal);
        if (exactIndex < 0)
        {
            exactIndex = text.IndexOf(trimmedFragment, StringComparison.OrdinalIgnoreCase);
        }

        if (exactIndex >= 0)
        {
            startIndex = exactIndex;
            length = trimmedFragment.Length;
            return true;
        }

        return TryFindNormalizedFragmentBounds(text, trimmedFragment, out startIndex, out length);
    }

    /// <summary>
    /// Collapses each whitespace run in the text to one space. sourceIndices records the original
    /// index of every kept character, and for a run this is its first whitespace character. For
    /// "a\n\n b" the result is "a b" with indices [0,1,4], and a match of "a b" maps back to start
    /// 0 and length 5.
    /// </summary>
    private static bool TryFindNormalizedFragmentBounds(string text, string fragment, out int startIndex, out int length)
    {
        startIndex = -1;
        length = 0;

        string normalizedFragment = NormalizeWhitespace(fragment);
        if (string.IsNullOrEmpty(normalizedFragment))
        {
            return false;
        }

        var normalizedText = new StringBuilder();
        var sourceIndices = new List<int>();
        bool previousWasWhitespace = false;

        for (int i = 0; i < text.Length; i++)
        {
            char currentChar = text[i];
            if (char.IsWhiteSpace(currentChar))
            {
                if (!previousWasWhitespace)
                {
                    normalizedText.Append(' ');
                    sourceIndices.Add(i);
                    previousWasWhitespace = true;
                }
            }
            else
            {
                normalizedText.Append(currentChar);
                sourceIndices.Add(i);
                previousWasWhitespace = false;
            }
        }

        // Only a case-insensitive search is done here. Exact-case matches were already tried on
        // the raw text.
        int matchIndex = normalizedText.ToString().IndexOf(normalizedFragment, StringComparison.OrdinalIgnoreCase);
        if (matchIndex < 0)
        {
            return false;
        }

        // Math.Min keeps the last index inside sourceIndices. The end index is then mapped back to
        // the original text, so the length includes every character in the collapsed runs.
        int lastNormalizedIndex = Math.Min(matchIndex + normalizedFragment.Length - 1, sourceIndices.Count - 1);
        startIndex = sourceIndices[matchIndex];
        int endIndex = sourceIndices[lastNormalizedIndex];
        length = endIndex - startIndex + 1;

        return length > 0;
    }

    /// <summary>
    /// Collapses whitespace the same way the loop above does and then trims, so the fragment and
    /// the text compare in one form. Null becomes an empty string.
    /// </summary>
    private static string NormalizeWhitespace(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
    }
}
