/*
 * Holds nested helper types for the main window, plus a background search launcher and a
 * time-based progress estimate for update downloads. The display types pair a stored value with
 * the text shown for it. NavigationEntry records the state of the main and context panes as
 * settable flags and strings. CachedFolderLoadResult is built only through its two factory
 * methods.
 */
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

namespace ValsaTec;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pairs a real folder path with the text to show for it. ToString returns DisplayPath, so a
    /// control that renders items through ToString shows that text while ActualPath stays available
    /// for use.
    /// </summary>
    private sealed class RecentFolderDisplayItem
    {
        public RecentFolderDisplayItem(string actualPath, string displayPath)
        {
            ActualPath = actualPath;
            DisplayPath = displayPath;
        }

        public string ActualPath { get; }
        public string DisplayPath { get; }
        public override string ToString() => DisplayPath;
    }

    /// <summary>
    /// Mutable record of the page state, with progress fields and the main and context pane
    /// content. Its string properties start as empty strings rather than null.
    /// </summary>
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

    /// <summary>
    /// Same pattern as RecentFolderDisplayItem: Value is kept for use, and ToString yields
    /// DisplayName for display.
    /// </summary>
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

    /// <summary>
    /// Runs the search on the thread pool so the caller's thread is not blocked. The token goes
    /// only to SearchText, not to Task.Run, so stopping depends on SearchText honouring it. Any
    /// exception from SearchText surfaces at this await.
    /// </summary>
    private async Task StartSearchAsync(string searchedWords, bool areImportedKeywords, TormeRa.SearchOptions searchOptions, bool searchAnyWords, System.Threading.CancellationToken searchCancellationToken)
    {
        await Task.Run(() => classSearchText.SearchText(
            searchedWords,
            areImportedKeywords,
            searchOptions: searchOptions,
            searchAnyWords: searchAnyWords,
            externalCancellationToken: searchCancellationToken));
    }

    /// <summary>
    /// The private constructor means instances come only from LoadedFromCache (Loaded true) or
    /// NotLoaded (Loaded false).
    /// </summary>
    private sealed class CachedFolderLoadResult
    {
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

    /// <summary>
    /// Returns a percentage from 4 to 78 that rises quickly at first and then slows. Negative
    /// elapsed time clamps to 0. For example, at 45 s the ratio is 0.5, eased gives 1 − 0.5^2.4 ≈
    /// 0.81, and the result is 4 + 0.81·74 ≈ 64. At 90 s or more it stays at 78.
    /// </summary>
    private static double EstimateUpdateDownloadPercent(DateTime startedAtUtc)
    {
        const double expectedSeconds = 90;
        var elapsedSeconds = (DateTime.UtcNow - startedAtUtc).TotalSeconds;
        var ratio = Math.Clamp(elapsedSeconds / expectedSeconds, 0, 1);
        var eased = 1 - Math.Pow(1 - ratio, 2.4);
        return 4 + (eased * 74);
    }
}
