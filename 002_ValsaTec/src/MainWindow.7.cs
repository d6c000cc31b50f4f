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
    private sealed partial class PreferencesInitializationState
    {
        public void AttachHandlers()
        {
            allFileTypesCheck!.IsCheckedChanged += HandleAllFileTypesChanged;
            foreach (var check in fileTypeChecks)
            {
                // The delegate is created once and cached, so every file type box subscribes with
                // the same instance and can later be detached with that same reference.
                od ??= HandleFileTypeCheckUpdated;
                check.IsCheckedChanged += od;
            }
            foreach (var check in new[] { searchFileNamesCheck!, reloadLastFolderCheck!, logCheck!, quotesCheck! })
            {
                // The same caching applies here: one delegate is shared by the four option
                // checkboxes.
                oe ??= HandleOptionUpdated;
                check.IsCheckedChanged += oe;
            }
            maxFileSize!.PropertyChanged += HandlePropertyChanged;
            maxPdfSize!.PropertyChanged += HandlePropertyChanged;
            resultsPerFile!.PropertyChanged += HandlePropertyChanged;
            foldersToSave!.PropertyChanged += HandlePropertyChanged;
            singleFileTimeout!.PropertyChanged += HandlePropertyChanged;
            separatorBox!.TextChanged += (_, _) => MarkLinuxPreferencesDirty();
            appearanceCombo!.SelectionChanged += (_, _) => MarkLinuxPreferencesDirty();
            languageCombo!.SelectionChanged += (_, _) => MarkLinuxPreferencesDirty();
        }

        private void HandleAllFileTypesChanged(object? sender, RoutedEventArgs e)
        {
            if (updatingAllFileTypes)
            {
                return;
            }
            // A null IsChecked (the indeterminate state) leaves the individual boxes untouched and
            // does not mark the preferences dirty.
            if (allFileTypesCheck!.IsChecked.HasValue)
            {
                // The flag makes HandleFileTypeCheckUpdated return early while the individual
                // boxes are being set, so op() does not run once per box during the bulk change.
                updatingAllFileTypes = true;
                foreach (var check in fileTypeChecks)
                {
                    check.IsChecked = allFileTypesCheck.IsChecked;
                }
                updatingAllFileTypes = false;
                MarkLinuxPreferencesDirty();
            }
        }

        private void HandleFileTypeCheckUpdated(object? sender, RoutedEventArgs e)
        {
            if (updatingAllFileTypes)
            {
                return;
            }
            op();
            MarkLinuxPreferencesDirty();
        }

        private void HandleOptionUpdated(object? sender, RoutedEventArgs e)
        {
            MarkLinuxPreferencesDirty();
        }

        private void HandlePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // PropertyChanged fires for every Avalonia property on the control, including layout
            // and focus changes, so only a change to Value counts as an edit.
            if (e.Property == NumericUpDown.ValueProperty)
            {
                MarkLinuxPreferencesDirty();
            }
        }

        private void CommitOnValueChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == NumericUpDown.ValueProperty)
            {
                // The task is discarded, so an exception thrown inside the commit is never
                // observed by this caller.
                _ = CommitLinuxPreferencesAsync();
            }
        }

        public void MarkLinuxPreferencesDirty()
        {
            linuxPreferencesDirty = true;
            if (linuxApplyButton is not null)
            {
                linuxApplyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Commits every value first, then clears the dirty flag and disables the Apply button, so
        /// the button stays enabled until the commit has finished without throwing.
        /// </summary>
        public async Task ApplyAsync()
        {
            await CommitLinuxPreferencesAsync();
            linuxPreferencesDirty = false;
            if (linuxApplyButton is not null)
            {
                linuxApplyButton.IsEnabled = false;
            }
        }

        private async Task CommitLinuxPreferencesAsync()
        {
            // The previous language and appearance are captured before any setting is overwritten;
            // the comparison after saving depends on these snapshots to decide whether a restart
            // is needed.
            var previousLanguageCode = oa._appSettings.LanguageCode;
            var previousAppearance = oa._appSettings.Appearance;
            if (oa._checkSearchFileNames is not null)
            {
                oa._checkSearchFileNames.IsChecked = searchFileNamesCheck!.IsChecked ?? false;
            }
            oa._appSettings.IncludeTextFiles = textFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeRtfFiles = rtfFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeDocFiles = docFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeDocxFiles = docxFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeXlsFiles = xlsFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeXlsxFiles = xlsxFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludePptFiles = pptFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludePptxFiles = pptxFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeOdtFiles = odtFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeOdsFiles = odsFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeWpdFiles = wpdFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludePdfFiles = pdfFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeEmailFiles = emailFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeEpubFiles = epubFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeWpsWriterFiles = wpsWriterFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeWpsSpreadsheetFiles = wpsSpreadsheetFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeWpsPresentationFiles = wpsPresentationFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeOfdFiles = ofdFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeXmindFiles = xmindFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeCnkiFiles = cnkiFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeAudioFiles = audioFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeVideoFiles = videoFilesCheck!.IsChecked ?? false;
            oa._appSettings.IncludeImageFiles = imageFilesCheck!.IsChecked ?? false;
            // IncludeWordFiles is a derived summary: it is true if any one of the office formats
            // from RTF through WPD is enabled. Text, PDF, email, EPUB, WPS, OFD, XMind and CNKI
            // types do not affect it.
            oa._appSettings.IncludeWordFiles = oa._appSettings.IncludeRtfFiles || oa._appSettings.IncludeDocFiles || oa._appSettings.IncludeDocxFiles || oa._appSettings.IncludeXlsFiles || oa._appSettings.IncludeXlsxFiles || oa._appSettings.IncludePptFiles || oa._appSettings.IncludePptxFiles || oa._appSettings.IncludeOdtFiles || oa._appSettings.IncludeOdsFiles || oa._appSettings.IncludeWpdFiles;
            // IncludeMediaFiles is true if audio, video or image search is enabled.
            oa._appSettings.IncludeMediaFiles = oa._appSettings.IncludeAudioFiles || oa._appSettings.IncludeVideoFiles || oa._appSettings.IncludeImageFiles;
            // The second argument to DecimalToInt is passed per setting: 100 here,
            // SpotlightPdfPreviewPageLimit for results per file, and 15 for the single-file
            // timeout.
            oa._appSettings.MaxFileSizeMb = DecimalToInt(maxFileSize!.Value, 100);
            oa._appSettings.MaxPdfSizeMb = DecimalToInt(maxPdfSize!.Value, 100);
            oa._appSettings.ResultsPerFile = DecimalToInt(resultsPerFile!.Value, SpotlightPdfPreviewPageLimit);
            oa._appSettings.MaxRecentFolders = DecimalToInt(foldersToSave!.Value, 100);
            oa._appSettings.SingleFileTimeoutSeconds = DecimalToInt(singleFileTimeout!.Value, 15);
            oa._appSettings.ReloadLastFolderOnStartup = reloadLastFolderCheck!.IsChecked ?? false;
            oa._appSettings.EnableDiagnosticLogging = logCheck!.IsChecked ?? false;
            if (appearanceCombo!.SelectedItem is AppearanceOption appearanceOption)
            {
                oa._appSettings.Appearance = appearanceOption.Value;
                // DarkMode is kept in step with Appearance; the match against AppearanceDark
                // ignores case.
                oa._appSettings.DarkMode = string.Equals(appearanceOption.Value, AppearanceDark, StringComparison.OrdinalIgnoreCase);
            }
            // An empty separator box falls back to a semicolon, so the export never gets an empty
            // separator.
            oa._appSettings.ExportSeparator = string.IsNullOrEmpty(separatorBox!.Text) ? ";" : separatorBox.Text;
            oa._appSettings.ExportUseQuotes = quotesCheck!.IsChecked ?? false;
            if (languageCombo!.SelectedItem is SupportedLanguage selectedLanguage)
            {
                oa._appSettings.LanguageCode = selectedLanguage.Code;
            }
            // Settings are saved before the restart prompt, so the new language or appearance is
            // already stored when the app starts again.
            oa.SaveSearchSettings();

            var appearanceChanged = !string.Equals(previousAppearance, oa._appSettings.Appearance, StringComparison.OrdinalIgnoreCase);
            var languageChanged = !string.Equals(previousLanguageCode, oa._appSettings.LanguageCode, StringComparison.OrdinalIgnoreCase);
            if (appearanceChanged || languageChanged)
            {
                // If both values changed, only the appearance message is shown. One restart
                // applies both changes.
                await oa.ShowMessage(appearanceChanged ? L("AppearanceRestartMessage") : L("LanguageRestartMessage"), L("LanguageRestartTitle"));
                await oa.RestartApplicationAsync();
            }
        }

    }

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
            // The classes are attached after both children have been added, so indexes 0 and 1
            // refer to the Image and the TextBlock created above.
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
            // The stream is disposed when this method returns, so the bitmap has to be fully
            // created from it before then.
            using var stream = AssetLoader.Open(new Uri(iconUri));
            // On dark tabs the icon is tinted to a fixed light grey; otherwise the asset is loaded
            // unchanged.
            return DarkTabs ? CreateTintedToolbarBitmap(stream, "#AEB3C0") : new Bitmap(stream);
        }
    }

    private sealed class ToolbarTabClickState
    {
        public int TabIndex;
        public ToolbarState? Toolbar;

        public void HandleClick(object? sender, RoutedEventArgs e)
        {
            // This requires Toolbar and SelectTab to be assigned before the handler is attached; a
            // click before that throws NullReferenceException.
            Toolbar!.SelectTab!.Invoke(TabIndex);
        }
    }

    /// <summary>
    /// The method is async void because it is started from the UI. Exceptions raised while writing
    /// the file are caught below, so they are logged and shown instead of crashing the app.
    /// </summary>
    private async void Export()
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
        // A null file means the user cancelled the picker, so nothing is written and no message is
        // shown.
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
            // The using block has ended by this point, so the writer has been flushed and the file
            // closed before success is reported.
            UpdateStatus(L("ExportFinishedMessage"));
            await ShowMessage(L("ExportFinishedMessage"), L("ExportInformationTitle"));
        }
        catch (Exception ex)
        {
            LogToFile($"Export to CSV failed: {ex}");
            await ShowMessage(ex.Message, L("WarningTitle"));
        }
    }
}
