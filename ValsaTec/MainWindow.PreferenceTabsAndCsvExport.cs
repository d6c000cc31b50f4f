/*
 * Builds the icon-over-label content of the preference toolbar tabs and exports the current search
 * result to a CSV file. ToolbarState holds the tab-selection callback and the dark-theme flag
 * shared by all tabs. Each ToolbarTabClickState pairs one tab index with that toolbar, so a click
 * is forwarded as SelectTab(index). The export checks that results can be exported, asks for a
 * target file, writes the CSV using the saved settings, then reports success or the error.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TormeRa;
using TormeRa.Core.Localization;

namespace ValsaTec;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by all tabs: Build reads DarkTabs for each icon, and click handlers call SelectTab.
    /// </summary>
    private sealed class ToolbarState
    {
        public Action<int>? SelectTab;
        public bool DarkTabs;

        public StackPanel Build(string label, string iconUri)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 0
            };
            content.Children.Add(new Image
            {
                Source = CreateIcon(iconUri),
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            content.Children.Add(new TextBlock
            {
                Text = label,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            });
            content.Classes.Add("preference-tab-content");
            // Children 0 and 1 are the image and text block added just above, so both checks pass
            // and each gets its style class.
            if (content.Children[0] is Image icon)
            {
                icon.Classes.Add("preference-tab-icon");
            }
            if (content.Children[1] is TextBlock text)
            {
                text.Classes.Add("preference-tab-label");
            }
            return content;
        }

        private Bitmap CreateIcon(string iconUri)
        {
            using var stream = AssetLoader.Open(new Uri(iconUri));
            // DarkTabs is read only when an icon is created, so changing it later does not retint
            // tabs already built.
            return DarkTabs ? CreateTintedToolbarBitmap(stream, TormeRaThemePalette.DarkToolbarIcon) : new Bitmap(stream);
        }
    }

    /// <summary>
    /// One instance per tab, keeping that tab's index for the shared click handler.
    /// </summary>
    private sealed class ToolbarTabClickState
    {
        public int TabIndex;
        public ToolbarState? Toolbar;

        public void HandleClick(object? sender, RoutedEventArgs e)
        {
            // Toolbar and its SelectTab must be set before the first click, or this throws.
            Toolbar!.SelectTab!.Invoke(TabIndex);
        }
    }

    private async void OnExportCsvClick(object? sender, RoutedEventArgs e)
    {
        if (!CanExportSearchResults())
        {
            return;
        }

        var storageFile = await ShowSaveFilePickerAsync(
            "ExportCsvTitle",
            "ExportCsvFilter",
            "csv",
            "tormera-results.csv");
        // A null file ends the export without writing anything.
        if (storageFile is null)
        {
            return;
        }

        try
        {
            using (var stream = await storageFile.OpenWriteAsync())
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                SearchResultExporter.WriteCsv(
                    writer,
                    searchResult,
                    new CsvSearchResultExportOptions
                    {
                        Separator = _appSettings.ExportSeparator,
                        UseQuotes = _appSettings.ExportUseQuotes,
                        SearchWords = classSearchText.wordsArray ?? wordsArray ?? [],
                        CaseSensitive = _checkCaseSensitive?.IsChecked ?? false,
                        MatchWord = _checkMatchWord?.IsChecked ?? false,
                        ColumnHeaders =
                        [
                            L("ExportColumnFileName"),
                            L("ExportColumnPath"),
                            L("ExportColumnCreatedDate"),
                            L("ExportColumnModifiedDate"),
                            L("ExportColumnLastAccessDate"),
                            L("ExportColumnTermsMatched")
                        ]
                    });
            }
            // The using blocks have closed the writer and stream by here, so the file is complete
            // before success is reported.
            UpdateStatus(L("ExportFinishedMessage"));
            await ShowMessage(L("ExportFinishedMessage"), L("ExportInformationTitle"));
        }
        catch (Exception ex)
        {
            // The log gets the full exception text, while the user sees only its message.
            LogToFile($"Export to CSV failed: {ex}");
            await ShowMessage(ex.Message, L("WarningTitle"));
        }
    }
}
