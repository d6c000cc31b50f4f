using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Velopack;
using Velopack.NuGet;
using Newtonsoft.Json.Linq;
using TormeRa.LegacyDocReader;
using TormeRa.Services;
using TormeRa.Services.Cache;

namespace ValsaTec;

public partial class MainWindow : Window
{
    private sealed class RecentFolderDisplayItem
    {
        public RecentFolderDisplayItem(string actualPath, string displayPath)
        {
            ActualPath = actualPath;
            DisplayPath = displayPath;
        }

        public string ActualPath { get; }
        public string DisplayPath { get; }
        /// <summary>
        /// Combo boxes show the display path, while ActualPath keeps the real folder path for use.
        /// </summary>
        public override string ToString() => DisplayPath;
    }

    private sealed class NavigationEntry
    {
        public bool IsSearchResults { get; set; }
        public bool IsHelp { get; set; }
        public bool IsProgress { get; set; }
        public int ProgressPercent { get; set; }
        public bool ProgressIsIndeterminate { get; set; }
        public bool ProgressIsComplete { get; set; }
        public string MainHtml { get; set; } = "";
        public string ProgressMessage { get; set; } = "";
        public string ProgressDetail { get; set; } = "";
        public bool ContextHeaderVisible { get; set; }
        public string ContextHtml { get; set; } = "";
        public string ContextTitle { get; set; } = "";
        public string ContextScrollElementId { get; set; } = "";
        public bool HelpPageLoadedInContext { get; set; }
        public bool ContextIsDocumentText { get; set; }
        public bool ContextIsHelp { get; set; }
    }

    private sealed class AppearanceOption
    {
        public AppearanceOption(string value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public string Value { get; }
        public string DisplayName { get; }
        public override string ToString() => DisplayName;
    }

    private async Task StartSearchAsync(string searchedWords, bool areImportedKeywords, TormeRa.SearchOptions searchOptions, bool searchAnyWords, System.Threading.CancellationToken searchCancellationToken)
    {
        // Runs the search on the thread pool so the UI thread stays responsive while searching.
        await Task.Run(() => classSearchText.SearchText(
            searchedWords,
            areImportedKeywords,
            searchOptions: searchOptions,
            searchAnyWords: searchAnyWords,
            externalCancellationToken: searchCancellationToken));
    }

    private sealed class CachedFolderLoadResult
    {
        /// <summary>
        /// The constructor is private so that instances are made only through the two factories,
        /// which keep Loaded and the other fields consistent.
        /// </summary>
        private CachedFolderLoadResult()
        {
        }

        public bool Loaded { get; private set; }
        public List<TormeRa.FileData> Files { get; private set; } = new();
        public bool DeleteCache { get; private set; }
        public string LogMessage { get; private set; } = "";

        public static CachedFolderLoadResult LoadedFromCache(List<TormeRa.FileData> files)
        {
            return new CachedFolderLoadResult
            {
                Loaded = true,
                Files = files ?? new List<TormeRa.FileData>()
            };
        }

        public static CachedFolderLoadResult NotLoaded(bool deleteCache, string logMessage)
        {
            return new CachedFolderLoadResult
            {
                Loaded = false,
                DeleteCache = deleteCache,
                LogMessage = logMessage ?? ""
            };
        }
    }

    private async Task<CachedFolderLoadResult> LoadCachedFolderAsync(string folderPath, AvaloniaRecentFolder recentFolder, System.Threading.CancellationToken token)
    {
        // CancellationToken.None lets the delegate always start. Cancellation is then seen inside
        // the delegate and surfaces as OperationCanceledException to the awaiting caller.
        return await Task.Run(() => LoadCachedFolderInBackground(
            folderPath,
            recentFolder.CacheKey,
            recentFolder.FilesCount,
            token), CancellationToken.None);
    }

    private CachedFolderLoadResult LoadCachedFolderInBackground(string folderPath, string cacheKey, int savedFilesCount, System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var cacheResult = _folderCacheService.TryLoad(_cacheDirectory, cacheKey, folderPath, out var cachedFiles);
        cancellationToken.ThrowIfCancellationRequested();

        // Only corrupted or invalid content asks the caller to delete the cache file. Other
        // failures, such as a missing cache, leave it in place.
        if (cacheResult != TormeRa.Cache.CacheLoadResult.Loaded || cachedFiles == null)
        {
            return CachedFolderLoadResult.NotLoaded(
                TormeRa.Cache.CacheLoadResult.Corrupted == cacheResult
                    || TormeRa.Cache.CacheLoadResult.InvalidContent == cacheResult,
                $"Cached index was rejected: result={cacheResult}");
        }

        // A saved count of zero or less means no count was recorded, so the size check is skipped.
        // Any difference from a recorded count means the folder changed and the cache is out of
        // date.
        if (savedFilesCount > 0 && cachedFiles.Count != savedFilesCount)
        {
            return CachedFolderLoadResult.NotLoaded(true, "Cached index was rejected because file count changed.");
        }

        return CachedFolderLoadResult.LoadedFromCache(cachedFiles);
    }

    private async Task SaveFolderCacheInBackgroundAsync(System.Threading.CancellationToken token, int savedFilesCount)
    {
        try
        {
            // Nothing is saved without a folder or with an empty index, so an empty result never
            // replaces an existing cache.
            if (string.IsNullOrWhiteSpace(folderPath)
                || FullFileList.Count == 0)
            {
                return;
            }

            var cacheKey = TormeRa.Cache.FolderCacheRules.CreateCacheKey(folderPath);
            // Copies the list before leaving the UI thread, so the background save does not see
            // later changes to FullFileList.
            var filesSnapshot = FullFileList.ToList();
            // Falls back to 100 MB when the size control has no value. A value of zero or less
            // also falls back to 100 below.
            var maxFileSizeMb = maxFileSize?.Value is decimal maxFileSizeValue
                ? (int)maxFileSizeValue
                : 100;

            // CancellationToken.None lets cancellation be seen inside the delegate, where it is
            // caught below along with all other errors. A failed save is therefore only logged and
            // never reaches the caller.
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                savedFilesCount = _folderCacheService.Save(
                    _cacheDirectory,
                    cacheKey,
                    filesSnapshot,
                    new TormeRa.Cache.FolderCacheSaveOptions
                    {
                        MaxCacheFileSizeBytes = 1024L * 1024L * 1024L,
                        MaxExtractedTextLength = 20 * 1024 * 1024,
                        MaxTextFileSizeMb = maxFileSizeMb > 0 ? maxFileSizeMb : 100
                    });
            }, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // Folder switches, cancellations, and app shutdown are not user-visible errors.
        }
        catch (Exception ex)
        {
            LogToFile($"Failed to save folder cache in background: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps the time since the download started onto an estimated percentage, because the download
    /// call reports no progress of its own. The ratio runs over an expected 90 seconds and is eased
    /// with 1 - (1 - r)^2.4, so the bar moves quickly at first and then slows down. The result
    /// stays between 4 and 78. For example, at 45 s the ratio is 0.5, the eased value is 1 -
    /// 0.5^2.4 ≈ 0.81, and the result is 4 + 0.81 × 74 ≈ 64. Past 90 s the ratio is clamped, so the
    /// bar holds at 78 until the download finishes.
    /// </summary>
    private static double EstimateUpdateDownloadPercent(DateTime startedAtUtc)
    {
        const double expectedSeconds = 90;
        var elapsedSeconds = (DateTime.UtcNow - startedAtUtc).TotalSeconds;
        var ratio = Math.Clamp(elapsedSeconds / expectedSeconds, 0, 1);
        var eased = 1 - Math.Pow(1 - ratio, 2.4);
        return 4 + (eased * 74);
    }

    private async Task<bool> ShowUpdateInstallDialog(MacUpdateCheckResult update, string version)
    {
        // The dialog must be built on the UI thread. A call from any other thread re-posts itself
        // there and waits on the TaskCompletionSource. Exceptions thrown on the UI thread are
        // forwarded to that caller.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            var source = new TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    source.SetResult(await ShowUpdateInstallDialog(update, version));
                }
                catch (Exception ex)
                {
                    source.SetException(ex);
                }
            });
            return await source.Task;
        }

        var closeBlocked = false;
        var installStarted = false;
        // An update that is already pending restart needs no download. The dialog then starts in
        // the indeterminate, restart-only state.
        var updateAlreadyDownloaded = update.Manager.UpdatePendingRestart is not null;

        var dialog = new Window
        {
            Title = L("AvaloniaUpdateDialogTitle"),
            Width = 720,
            Height = DpiAwareDialogHeight(430),
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = DialogBackgroundBrush(),
            Foreground = MacPrimaryTextBrush()
        };
        dialog.Resources[typeof(TooltipPopup)] = new ControlTheme
        {
            TargetType = typeof(TooltipPopup),
            Setters =
            {
                new Setter
                {
                    Property = TooltipPopup.ForegroundProperty,
                    Value = new DynamicResourceExtension($"{TooltipThemeKey}.Foreground")
                },
                new Setter
                {
                    Property = TooltipPopup.BackgroundProperty,
                    Value = new DynamicResourceExtension($"{TooltipThemeKey}.BackgroundBrush")
                }
            }
        };
        ApplyPreferenceDialogAppearance(dialog);
        // While a download or restart is running, closing the dialog (including the title-bar
        // button) is cancelled. This keeps the user from leaving a half-applied update.
        dialog.Closing += delegate (object? _, WindowClosingEventArgs args)
        {
            if (closeBlocked)
            {
                args.Cancel = true;
            }
        };
        // Sets the width to 720 again after the appearance settings are applied, so the dialog
        // keeps its intended width.
        dialog.Width = 720;

        // Falls back to the version string passed in when the release carries no version.
        var releaseName = string.IsNullOrWhiteSpace(update.Update.TargetFullRelease.Version?.ToString())
            ? $"TormeRa {version}"
            : $"TormeRa {update.Update.TargetFullRelease.Version}";
        var releaseDate = FormatUpdateReleaseDate(update.Update);
        var releaseMeta = new TextBlock
        {
            Text = L("AvaloniaUpdateReleaseMeta", releaseName, releaseDate),
            Foreground = MacSecondaryTextBrush(),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        var installButton = CreateDialogButton(L("AvaloniaUpdateInstallButton"), 132, 146);
        if (updateAlreadyDownloaded)
        {
            installButton.IsEnabled = false;
            installButton.Content = L("UpdateCheckRestartButton");
        }
        var cancelButton = CreateDialogButton(L("AvaloniaCancel"), 130, 112);
        cancelButton.Click += delegate
        {
            dialog.Close();
        };
        var buttons = CreateDialogButtonPanel(cancelButton, installButton);

        var actionRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        releaseMeta.VerticalAlignment = VerticalAlignment.Bottom;
        actionRow.Children.Add(releaseMeta);
        Grid.SetColumn(releaseMeta, 0);
        // The release text spans both columns so it can wrap under the buttons. The buttons sit in
        // column 1 on top of it, aligned to the bottom.
        Grid.SetColumnSpan(releaseMeta, 2);
        buttons.Margin = new Thickness(0);
        actionRow.Children.Add(buttons);
        Grid.SetColumn(buttons, 1);

        var changelog = CreateUpdateChangelogView();
        var progressBar = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = updateAlreadyDownloaded,
            IsVisible = updateAlreadyDownloaded
        };

        var statusText = new TextBlock
        {
            Text = L("AvaloniaUpdateDownloadStartingStatus"),
            Foreground = MacSecondaryTextBrush(),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        DispatcherTimer? estimatedDownloadTimer = null;
        Exception? installError = null;
        var restartRequested = false;
        installButton.Click += delegate { _ = InstallMacUpdateFromDialog(); };

        var content = new Grid
        {
            Margin = new Thickness(28, 26, 28, 24),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,*,Auto")
        };
        content.Children.Add(new TextBlock
        {
            Text = L("AvaloniaUpdateDialogTitle"),
            Foreground = MacPrimaryTextBrush(),
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });
        Grid.SetRow((Control)content.Children[^1], 0);
        content.Children.Add(new TextBlock
        {
            Text = L("UpdateCheckPromptMessage", $"TormeRa {version}"),
            Foreground = MacPrimaryTextBrush(),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow((Control)content.Children[^1], 1);
        content.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 12),
            Text = L("AvaloniaUpdateCurrentVersion", AppVersion),
            Foreground = MacSecondaryTextBrush(),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow((Control)content.Children[^1], 2);
        content.Children.Add(new TextBlock
        {
            Text = L("AvaloniaUpdateChangesTitle"),
            Foreground = MacPrimaryTextBrush(),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow((Control)content.Children[^1], 3);
        content.Children.Add(changelog);
        Grid.SetRow((Control)content.Children[^1], 4);
        content.Children.Add(progressBar);
        Grid.SetRow((Control)content.Children[^1], 5);
        content.Children.Add(statusText);
        Grid.SetRow((Control)content.Children[^1], 6);
        content.Children.Add(actionRow);
        Grid.SetRow((Control)content.Children[^1], 8);

        dialog.Content = content;

        void StopEstimatedDownloadProgress()
        {
            estimatedDownloadTimer?.Stop();
            estimatedDownloadTimer = null;
        }

        void ConfigureUpdateDownloadProgress()
        {
            StopEstimatedDownloadProgress();
            var startedAtUtc = DateTime.UtcNow;
            progressBar.IsIndeterminate = false;
            progressBar.Value = 0;
            var statusMessage = L("AvaloniaUpdateDownloadStartingStatus");
            UpdateStatus(statusMessage);
            LogToFile("Mac update download started; showing estimated progress.");

            estimatedDownloadTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            estimatedDownloadTimer.Tick += delegate
            {
                // The estimate never passes 78, so the 90 clamp is a ceiling that is never
                // reached. The bar only moves forward, so a tick never lowers a value that was
                // already shown.
                var estimatedPercent = Math.Clamp(EstimateUpdateDownloadPercent(startedAtUtc), 0, 90);
                if (estimatedPercent > progressBar.Value)
                {
                    progressBar.Value = estimatedPercent;
                }
            };
            estimatedDownloadTimer.Start();
        }

        async Task InstallMacUpdateFromDialog()
        {
            // Guards against a second click starting a second download while the first one is
            // still running.
            if (installStarted)
            {
                return;
            }

            installStarted = true;
            closeBlocked = true;
            cancelButton.IsEnabled = false;
            installButton.IsEnabled = false;
            progressBar.IsVisible = true;
            try
            {
                if (!updateAlreadyDownloaded)
                {
                    ConfigureUpdateDownloadProgress();
                    // Yields once so the visible progress bar and the starting status can render
                    // before the download call takes over.
                    await Task.Yield();
                    await _macAutoUpdater.DownloadAsync(update);
                    StopEstimatedDownloadProgress();
                    progressBar.Value = 100;
                    LogToFile("Mac update download completed.");
                }
                else
                {
                    progressBar.IsIndeterminate = true;
                }

                progressBar.IsIndeterminate = true;
                statusText.IsVisible = true;
                statusText.Text = L("AvaloniaUpdateRestartingStatus");
                UpdateStatus(L("AvaloniaUpdateRestartingStatus"));
                // Gives the restarting status a moment to appear before the app is torn down for
                // the restart.
                await Task.Delay(500);
                // Set before the restart call, because that call may end the process and skip
                // anything after it.
                restartRequested = true;
                update.Manager.ApplyUpdatesAndRestart(update.Update);
                // The close block has to be cleared first. Otherwise the Closing handler would
                // cancel this Close.
                closeBlocked = false;
                dialog.Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog is left open as an error view. The cancel button becomes
                // OK, the install button is hidden, and closing is allowed again.
                StopEstimatedDownloadProgress();
                installError = ex;
                closeBlocked = false;
                progressBar.IsVisible = false;
                statusText.IsVisible = true;
                statusText.Text = L("UpdateCheckErrorMessage", ex.Message);
                cancelButton.Content = L("AvaloniaOk");
                cancelButton.IsEnabled = true;
                installButton.IsVisible = false;
                UpdateStatus(L("AvaloniaStatusReady"));
            }
        }

        await dialog.ShowDialog(this);
        return restartRequested;
    }

    private async Task PublishMacAppStoreReceiptAsync()
    {
        try
        {
            var productId = TormeRa.Services.MacAppStoreIapService.MonthlySubscriptionProductId;
            var purchaseReceiptToken = await _macAppStorePurchaseService
                .GetLatestReceiptForProductAsync(productId)
                .ConfigureAwait(false);
            // Prefers the receipt for the monthly product. When there is none, it falls back to
            // the general receipt, and it stops if neither exists.
            var authReceiptToken = purchaseReceiptToken ?? await _macAppStorePurchaseService
                .GetReceiptTokenAsync()
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(authReceiptToken))
            {
                return;
            }

            // The product receipt is passed separately and may be null when only the general
            // receipt was found.
            var purchaseResult = await _authBackend
                .BindMacAppStoreReceiptAsync(authReceiptToken, productId, purchaseReceiptToken)
                .ConfigureAwait(false);
            if (purchaseResult is not null)
            {
                // The continuation may run off the UI thread because of ConfigureAwait(false), so
                // the result is applied through the UI-marshalling helper. It is applied silently,
                // without a purchase notification.
                await ApplyAuthPurchaseResultOnUiAsync(
                    purchaseResult,
                    silentWhenAlreadyLatest: true,
                    notifyPurchaseSuccess: false).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            LogToFile($"Failed to publish submitted Mac App Store receipt: {ex.Message}");
        }
    }

    private void LoadPreview(string filePath, int? pageNumber, string? searchText, bool isOutline)
    {
        ShowSearchResultsPage();
        // Each query value is escaped on its own, so paths or search text containing & or = cannot
        // break the query.
        var encodedPath = Uri.EscapeDataString(filePath);
        var queryParts = new List<string>
        {
            $"file={encodedPath}"
        };

        if (pageNumber.HasValue)
        {
            // Formats the page number with the invariant culture so it has no culture-specific
            // digits or separators.
            queryParts.Add($"page={Uri.EscapeDataString(pageNumber.Value.ToString(CultureInfo.InvariantCulture))}");
        }

        if (!string.IsNullOrEmpty(searchText))
        {
            queryParts.Add($"search={Uri.EscapeDataString(searchText)}");
        }

        if (isOutline)
        {
            queryParts.Add("outline=1");
        }

        var query = WithInterfaceLanguageQuery(string.Join("&", queryParts));
        webPreview.Url = new Uri($"{SearchResultsContextPageUrl}?{query}", UriKind.Absolute);
    }
}
