using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Velopack;

namespace ValsaTec;

/// <summary>
/// Small members that the window's other parts share: the folder cache keys and paths, the
/// preference tabs' apply bar, the restart prompt and the update download timer.
/// </summary>
public partial class MainWindow
{
    /// <summary>A cache that cannot be used is rebuilt at once, with the reading progress shown.</summary>
    private const int INDEX_FOLDER_AT_APP_START = 1;

    /// <summary>The folder whose text was last saved to the cache in this session.</summary>
    private string lastCachedFolderPath = "";

    private static string GetCurrentAppVersion() => Constants.DisplayVersion;

    /// <summary>
    /// The folder's cache key in the recent folders, or a new one when it has none: digits only,
    /// the names that DeleteAllFolderCacheFiles takes for folder cache files.
    /// </summary>
    private string CacheKeyForFolder(string folderPath)
    {
        var cacheKey = FindRecentFolder(folderPath)?.CacheKey;
        return string.IsNullOrWhiteSpace(cacheKey)
            ? DateTime.Now.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture)
            : cacheKey;
    }

    private string CacheFolderFilePath(string folderPath)
    {
        return _folderCacheService.GetCacheFilePath(_cacheDirectory, CacheKeyForFolder(folderPath));
    }

    /// <summary>
    /// A folder loaded from its cache goes to the top of the recent folders again, with the same
    /// cache key and file count.
    /// </summary>
    private Task SaveRecentFolderIndexCacheAsync(string folderPath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        UpdateRecentFolderCacheInfo(folderPath, CacheKeyForFolder(folderPath), App.dicFiles.Count, 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gives the loader the counts and limits recorded with the cached folder, so the completion
    /// page shows the folder as it was read.
    /// </summary>
    private void ShowLoadedFilesContent()
    {
        var recentFolder = FindRecentFolder(selectedFolderPath ?? "");
        fileLoader.SetCachedFolderState(
            App.dicFiles.Count,
            recentFolder?.TotalEnumeratedFilesCount ?? App.dicFiles.Count,
            recentFolder?.MaxFilesReached == true,
            appLicense == 0 && recentFolder?.FreeVersionLimitReached == true,
            "0");
    }

    /// <summary>Marks the selected preferences tab with the "selected" class that App.axaml styles.</summary>
    private static void HighlightTab(List<Button> tabButtons, int index)
    {
        for (int i = 0; i < tabButtons.Count; i++)
        {
            tabButtons[i].Classes.Set("selected", i == index);
        }
    }

    /// <summary>The Apply button bar of the Linux preferences dialog; Apply commits without closing.</summary>
    private Border CreateLinuxPreferenceApplyBar(Action apply, out Button? applyButton)
    {
        var button = CreateDialogButton(L("AvaloniaOk"), 90);
        button.IsEnabled = false;
        button.Click += (_, _) =>
        {
            apply();
            button.IsEnabled = false;
        };
        applyButton = button;
        return new Border
        {
            Padding = new Avalonia.Thickness(16, 10),
            Child = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { button } }
        };
    }

    /// <summary>
    /// A new appearance or language is used everywhere only after a restart: the prompt offers to
    /// restart now.
    /// </summary>
    private async Task PromptRestartIfChangedAsync(string previousAppearance, string previousLanguageCode)
    {
        bool appearanceChanged = !string.Equals(previousAppearance, _appSettings.Appearance, StringComparison.OrdinalIgnoreCase);
        bool languageChanged = !string.Equals(previousLanguageCode, _appSettings.LanguageCode, StringComparison.OrdinalIgnoreCase);
        if ((appearanceChanged || languageChanged)
            && await ShowConfirmationDialog(appearanceChanged ? L("AppearanceRestartMessage") : L("LanguageRestartMessage"),
                L("LanguageRestartTitle"), L("AvaloniaRestartNow")))
        {
            await RestartApplicationAsync();
        }
    }

    /// <summary>
    /// Moves the install dialog's bar along the estimated download time, eased as
    /// EstimateUpdateDownloadPercent does for its 90 seconds.
    /// </summary>
    private static DispatcherTimer StartEstimatedDownloadTimer(ProgressBar progressBar, TimeSpan estimatedDuration)
    {
        var startedAtUtc = DateTime.UtcNow;
        var scale = 90 / Math.Max(1, estimatedDuration.TotalSeconds);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) => progressBar.Value = EstimateUpdateDownloadPercent(DateTime.UtcNow - (DateTime.UtcNow - startedAtUtc) * scale);
        timer.Start();
        return timer;
    }

    /// <summary>
    /// The updater can only replace an installed application bundle; for any other copy the
    /// install stops here with the not-installed message.
    /// </summary>
    private Task ConfigureMacUpdateInstallArgumentsAsync(UpdateManager manager)
    {
        if (!manager.IsInstalled)
        {
            throw new InvalidOperationException(L("AvaloniaUpdateNotInstalledMessage"));
        }

        return Task.CompletedTask;
    }
}
