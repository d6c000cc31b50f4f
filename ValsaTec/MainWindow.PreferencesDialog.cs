/*
 * Builds and shows the modal preferences window of the main window and writes its choices back
 * into `_appSettings`. `ShowPreferencesDialog` loads each control from the current settings and
 * puts them on three pages (general, file types, export), one page at a time in a shared host that
 * the tab bar switches. Local functions share the method's locals: a dirty flag, a re-entrancy
 * guard for the "all file types" box, and the Linux Apply button. On Linux the user commits
 * through that Apply button. Elsewhere the commit runs when the window closes. The helpers at the
 * end convert spinner values and colour the main window's own checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TormeRa.Core.Localization;
using Application = Avalonia.Application;
using Color = Avalonia.Media.Color;
using FontFamily = Avalonia.Media.FontFamily;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using Image = Avalonia.Controls.Image;
using MouseButton = Avalonia.Input.MouseButton;
using Point = Avalonia.Point;
using ProgressBar = Avalonia.Controls.ProgressBar;
using Size = Avalonia.Size;
using TextBox = Avalonia.Controls.TextBox;
using ComboBox = Avalonia.Controls.ComboBox;
using Window = Avalonia.Controls.Window;

namespace ValsaTec
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the whole dialog from `_appSettings`, opens the tab given by `selectedIndex`
        /// (clamped to 0..2), and completes only after the modal window has closed.
        /// </summary>
        private async Task ShowPreferencesDialog(int selectedIndex)
        {
            // Starts from the search bar checkbox's state rather than from a settings field, so
            // `IsChecked` is null when that checkbox does not exist.
            var searchFileNamesCheck = new CheckBox
            {
                Content = L("AvaloniaSearchFileNames"),
                IsChecked = _checkSearchFileNames?.IsChecked
            };
            var reloadLastFolderCheck = new CheckBox
            {
                Content = L("AvaloniaReloadLastFolderAtStartup"),
                IsChecked = _appSettings.ReloadLastFolderOnStartup
            };
            var logCheck = new CheckBox
            {
                Content = L("AvaloniaEnableDiagnosticLogging"),
                IsChecked = _appSettings.EnableDiagnosticLogging
            };
            // Each spinner shows its stored value only when it is positive; zero or a negative
            // value falls back to the default shown, which is also the fallback
            // `CommitPreferencesDialog` passes to `DecimalToInt`.
            var maxFileSize = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 100000,
                Value = _appSettings.MaxFileSizeMb > 0 ? _appSettings.MaxFileSizeMb : 100,
                Width = 80
            };
            var maxPdfSize = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 100000,
                Value = _appSettings.MaxPdfSizeMb > 0 ? _appSettings.MaxPdfSizeMb : 100,
                Width = 80
            };
            var resultsPerFile = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 1000,
                Value = _appSettings.ResultsPerFile > 0 ? _appSettings.ResultsPerFile : 10,
                Width = 80
            };
            // Arrows step by 10 here, but typed values from 1 to 10000 are still accepted.
            var foldersToSave = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 10000,
                Increment = 10,
                Value = _appSettings.MaxRecentFolders > 0 ? _appSettings.MaxRecentFolders : 100,
                Width = 80
            };
            var singleFileTimeout = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 3600,
                Value = _appSettings.SingleFileTimeoutSeconds > 0 ? _appSettings.SingleFileTimeoutSeconds : 15,
                Width = 80
            };
            // Reads the 23 include flags from `_appSettings`, not from the checkboxes below. The
            // box starts ticked only if every one of those flags is true.
            var allFileTypesCheck = new CheckBox
            {
                Content = L("AvaloniaAllFileTypes"),
                IsChecked = AreAllFileTypesIncluded()
            };
            var textFilesCheck = new CheckBox
            {
                Content = L("AvaloniaTextFilesDetailed"),
                IsChecked = _appSettings.IncludeTextFiles
            };
            var rtfFilesCheck = new CheckBox
            {
                Content = L("AvaloniaRtfFiles"),
                IsChecked = _appSettings.IncludeRtfFiles
            };
            var docFilesCheck = new CheckBox
            {
                Content = L("AvaloniaDocFiles"),
                IsChecked = _appSettings.IncludeDocFiles
            };
            var docxFilesCheck = new CheckBox
            {
                Content = L("AvaloniaDocxFiles"),
                IsChecked = _appSettings.IncludeDocxFiles
            };
            var pdfFilesCheck = new CheckBox
            {
                Content = L("AvaloniaPdfFiles"),
                IsChecked = _appSettings.IncludePdfFiles
            };
            var xlsFilesCheck = new CheckBox
            {
                Content = L("AvaloniaXlsFiles"),
                IsChecked = _appSettings.IncludeXlsFiles
            };
            var xlsxFilesCheck = new CheckBox
            {
                Content = L("AvaloniaXlsxFiles"),
                IsChecked = _appSettings.IncludeXlsxFiles
            };
            var pptFilesCheck = new CheckBox
            {
                Content = L("AvaloniaPptFiles"),
                IsChecked = _appSettings.IncludePptFiles
            };
            var pptxFilesCheck = new CheckBox
            {
                Content = L("AvaloniaPptxFiles"),
                IsChecked = _appSettings.IncludePptxFiles
            };
            var odtFilesCheck = new CheckBox
            {
                Content = L("AvaloniaOdtFiles"),
                IsChecked = _appSettings.IncludeOdtFiles
            };
            var odsFilesCheck = new CheckBox
            {
                Content = L("AvaloniaOdsFiles"),
                IsChecked = _appSettings.IncludeOdsFiles
            };
            var wpdFilesCheck = new CheckBox
            {
                Content = L("AvaloniaWpdFiles"),
                IsChecked = _appSettings.IncludeWpdFiles
            };
            var emailFilesCheck = new CheckBox
            {
                Content = L("AvaloniaEmailFilesDetailed"),
                IsChecked = _appSettings.IncludeEmailFiles
            };
            var epubFilesCheck = new CheckBox
            {
                Content = L("AvaloniaEpubFilesDetailed"),
                IsChecked = _appSettings.IncludeEpubFiles
            };
            var wpsWriterFilesCheck = new CheckBox
            {
                Content = L("AvaloniaWpsWriterFiles"),
                IsChecked = _appSettings.IncludeWpsWriterFiles
            };
            var wpsSpreadsheetFilesCheck = new CheckBox
            {
                Content = L("AvaloniaWpsSpreadsheetFiles"),
                IsChecked = _appSettings.IncludeWpsSpreadsheetFiles
            };
            var wpsPresentationFilesCheck = new CheckBox
            {
                Content = L("AvaloniaWpsPresentationFiles"),
                IsChecked = _appSettings.IncludeWpsPresentationFiles
            };
            var ofdFilesCheck = new CheckBox
            {
                Content = L("AvaloniaOfdFiles"),
                IsChecked = _appSettings.IncludeOfdFiles
            };
            var xmindFilesCheck = new CheckBox
            {
                Content = L("AvaloniaXmindFiles"),
                IsChecked = _appSettings.IncludeXmindFiles
            };
            var cnkiFilesCheck = new CheckBox
            {
                Content = L("AvaloniaCnkiFiles"),
                IsChecked = _appSettings.IncludeCnkiFiles
            };
            var audioFilesCheck = new CheckBox
            {
                Content = L("AvaloniaAudioFiles"),
                IsChecked = _appSettings.IncludeAudioFiles
            };
            var videoFilesCheck = new CheckBox
            {
                Content = L("AvaloniaVideoFiles"),
                IsChecked = _appSettings.IncludeVideoFiles
            };
            var imageFilesCheck = new CheckBox
            {
                Content = L("AvaloniaImageFiles"),
                IsChecked = _appSettings.IncludeImageFiles
            };

            // Drives the "all file types" logic: it is bulk-set, and `UpdateAllFileTypesIndicator`
            // tests it. Its order is independent of the display order in `fileTypeList`, which
            // shows PDF before DOC.
            var fileTypeChecks = new CheckBox[]
            {
                textFilesCheck, rtfFilesCheck, docFilesCheck, docxFilesCheck, pdfFilesCheck,
                xlsFilesCheck, xlsxFilesCheck, pptFilesCheck, pptxFilesCheck, odtFilesCheck, odsFilesCheck, wpdFilesCheck,
                emailFilesCheck, epubFilesCheck, wpsWriterFilesCheck, wpsSpreadsheetFilesCheck,
                wpsPresentationFilesCheck, ofdFilesCheck, xmindFilesCheck, cnkiFilesCheck,
                audioFilesCheck, videoFilesCheck, imageFilesCheck
            };

            // Guard flag shared by the "all" handler and `UpdateAllFileTypesIndicator`. While
            // true, the "all" box's own handler ignores changes made by code.
            bool updatingAllFileTypes = false;
            var separatorBox = new TextBox
            {
                Text = _appSettings.ExportSeparator,
                Width = 80
            };
            var quotesCheck = new CheckBox
            {
                Content = L("AvaloniaUseQuotes"),
                IsChecked = _appSettings.ExportUseQuotes
            };
            // Every checkbox in the dialog, so the styling loop below reaches each one, including
            // the export quotes box.
            var preferenceChecks = new[]
            {
                searchFileNamesCheck,
                reloadLastFolderCheck,
                logCheck,
                allFileTypesCheck,
                textFilesCheck,
                rtfFilesCheck,
                docFilesCheck,
                docxFilesCheck,
                pdfFilesCheck,
                xlsFilesCheck,
                xlsxFilesCheck,
                pptFilesCheck,
                pptxFilesCheck,
                odtFilesCheck,
                odsFilesCheck,
                wpdFilesCheck,
                emailFilesCheck,
                epubFilesCheck,
                wpsWriterFilesCheck,
                wpsSpreadsheetFilesCheck,
                wpsPresentationFilesCheck,
                ofdFilesCheck,
                xmindFilesCheck,
                cnkiFilesCheck,
                audioFilesCheck,
                videoFilesCheck,
                imageFilesCheck,
                quotesCheck
            };

            // Styling has to be applied before the checkboxes are placed on pages. Later pages
            // take them as they are.
            foreach (var check in preferenceChecks)
            {
                check.Classes.Add("preferences-check");
                // The "dark" class is set only when the macOS-style UI is in use and the dialog's
                // dark theme is active; in every other case it is cleared.
                SetControlClass(check, "dark", PlatformProfile.UseMacUi && IsDialogDarkThemeActive());
                check.Foreground = DialogPrimaryTextBrush();
            }

            // On Linux the appearance combo and its row are hidden. `CommitPreferencesDialog`
            // still stores the combo's untouched selection.
            bool showAppearance = !OperatingSystem.IsLinux();
            var appearances = new List<AppearanceOption>
            {
                new(AppearanceLight, L("AvaloniaAppearanceLight")),
                new(AppearanceDark, L("AvaloniaAppearanceDark")),
            };
            // A stored appearance that matches neither option selects Light, the first entry.
            var appearanceCombo = new ComboBox
            {
                Width = 290,
                RenderTransform = new Avalonia.Media.TranslateTransform(-5, 0),
                ItemsSource = appearances,
                SelectedItem = appearances.FirstOrDefault(candidate => candidate.Value == _appSettings.Appearance) ?? appearances.First()
            };
            appearanceCombo.IsVisible = showAppearance;

            // `First()` throws on an empty list, so at least one supported language must exist. An
            // unknown stored code selects the first language.
            var languages = SharedLocalizationManager.SupportedLanguages.ToList();
            var languageCombo = new ComboBox
            {
                Width = 290,
                RenderTransform = new Avalonia.Media.TranslateTransform(-5, 0),
                ItemsSource = languages,
                SelectedItem = languages.FirstOrDefault(language => language.Code == _appSettings.LanguageCode) ?? languages.First()
            };

            // Window heights per tab: index 0 (general) uses 530, 1 (file types) uses 795, 2
            // (export) uses 250.
            var preferencesDialogHeights = new[] { 530d, 795d, 250d };
            // Picks the commit model. Linux gets an Apply button; other systems commit on close.
            bool useLinuxCommitButtons = OperatingSystem.IsLinux();
            // Becomes true on any control change and is cleared by a commit.
            // `UpdateLinuxApplyState` mirrors it into the Apply button.
            bool linuxPreferencesDirty = false;
            Button? linuxApplyButton = null;
            // The initial height is taken from the requested tab, so the window opens at that
            // page's size.
            var dialog = new Window
            {
                Title = UseMacMenuLayout() ? L("AvaloniaPreferencesTitle") : L("AvaloniaOptionsTitle"),
                Width = 760,
                Height = GetPreferencesDialogHeight(selectedIndex),
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = DialogBackgroundBrush()
            };
            AppIcon.ApplyTo(dialog);
            ApplyPlatformDialogBackground(dialog);
            // The row is hidden too, not only the combo, so no empty labelled row shows on Linux.
            var appearanceRow = CreateStandardPreferencesRow(L("AvaloniaAppearance") + ":", appearanceCombo);
            appearanceRow.IsVisible = showAppearance;
            // The general page holds the language, appearance, the five numeric limits and the
            // three general checkboxes, in that order.
            var generalContent = CreateStandardPreferencesPage(true,
                CreateStandardPreferencesRow(L("AvaloniaPreferencesLanguage") + ":", languageCombo),
                CreatePreferencesSpacer(12),
                appearanceRow,
                CreateNumberRow(L("AvaloniaMaxFileSize"), maxFileSize, L("AvaloniaMb")),
                CreateNumberRow(L("AvaloniaMaxPdfSize"), maxPdfSize, L("AvaloniaMb")),
                CreateNumberRow(L("AvaloniaResultsPerFile"), resultsPerFile, string.Empty),
                CreateNumberRow(L("AvaloniaFoldersToSave"), foldersToSave, L("AvaloniaFolders")),
                CreateNumberRow(L("AvaloniaSingleFileTimeout"), singleFileTimeout, L("AvaloniaSeconds")),
                BuildSettingRow(searchFileNamesCheck),
                BuildSettingRow(reloadLastFolderCheck),
                BuildSettingRow(logCheck));
            // The file types page: a fixed-width centred column of the "all" box followed by the
            // 23 type boxes.
            var fileTypeList = new StackPanel
            {
                Width = 520,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 22, 0, 18),
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = L("AvaloniaSearchInFilesOfType"),
                        FontWeight = FontWeight.SemiBold,
                        Foreground = DialogPrimaryTextBrush(),
                        Margin = new Thickness(0, 0, 0, 6)
                    },
                    allFileTypesCheck,
                    textFilesCheck,
                    rtfFilesCheck,
                    pdfFilesCheck,
                    docFilesCheck,
                    docxFilesCheck,
                    xlsFilesCheck,
                    xlsxFilesCheck,
                    pptFilesCheck,
                    pptxFilesCheck,
                    odtFilesCheck,
                    odsFilesCheck,
                    wpdFilesCheck,
                    emailFilesCheck,
                    epubFilesCheck,
                    wpsWriterFilesCheck,
                    wpsSpreadsheetFilesCheck,
                    wpsPresentationFilesCheck,
                    ofdFilesCheck,
                    xmindFilesCheck,
                    cnkiFilesCheck,
                    audioFilesCheck,
                    videoFilesCheck,
                    imageFilesCheck
                }
            };
            // Horizontal scrolling is disabled so the 520-wide list wraps to the viewer's width.
            // Vertical scrolling stays available for the long list.
            var fileTypesContent = new ScrollViewer
            {
                Content = fileTypeList,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
            // The export page holds the column separator box and the quotes checkbox.
            var exportContent = CreateStandardPreferencesPage(false,
                CreateStandardPreferencesRow(L("AvaloniaColumnSeparator"), separatorBox),
                BuildSettingRow(quotesCheck));
            // Single host whose `Content` `ShowTabContent` swaps between the three prebuilt pages.
            // The pages keep their state while hidden.
            var contentHost = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            // The same list instance reaches the header builder and, later, `HighlightTab`, so
            // both work with one set of tab buttons.
            var tabButtons = new List<Button>();
            var categoryBar = CreatePreferencesTabHeader(tabButtons, ShowTabContent);
            // Both branches install the change handlers, so the "all file types" sync works on
            // every platform.
            if (useLinuxCommitButtons)
            {
                WirePreferenceChanges();
            }
            else
            {
                // Adds the commit on close on top of the same change handlers.
                WirePreferenceChangesWithCommitOnClose();
            }

            // Declared after its use above. Local functions are in scope for the whole method.
            bool AreAllFileTypesIncluded()
            {
                return _appSettings.IncludeTextFiles
                    && _appSettings.IncludeRtfFiles
                    && _appSettings.IncludeDocFiles
                    && _appSettings.IncludeDocxFiles
                    && _appSettings.IncludePdfFiles
                    && _appSettings.IncludeXlsFiles
                    && _appSettings.IncludeXlsxFiles
                    && _appSettings.IncludePptFiles
                    && _appSettings.IncludePptxFiles
                    && _appSettings.IncludeOdtFiles
                    && _appSettings.IncludeOdsFiles
                    && _appSettings.IncludeWpdFiles
                    && _appSettings.IncludeEmailFiles
                    && _appSettings.IncludeEpubFiles
                    && _appSettings.IncludeWpsWriterFiles
                    && _appSettings.IncludeWpsSpreadsheetFiles
                    && _appSettings.IncludeWpsPresentationFiles
                    && _appSettings.IncludeOfdFiles
                    && _appSettings.IncludeXmindFiles
                    && _appSettings.IncludeCnkiFiles
                    && _appSettings.IncludeAudioFiles
                    && _appSettings.IncludeVideoFiles
                    && _appSettings.IncludeImageFiles;
            }

            // Clamps out-of-range indexes to the nearest tab: -1 gives 530 and 5 gives 250.
            double GetPreferencesDialogHeight(int index)
            {
                return preferencesDialogHeights[Math.Clamp(index, 0, preferencesDialogHeights.Length - 1)];
            }

            // Called from every change handler on all platforms. Without the Apply button, which
            // exists only on Linux, it only sets the flag.
            void MarkLinuxPreferencesDirty()
            {
                linuxPreferencesDirty = true;
                if (linuxApplyButton is not null)
                {
                    linuxApplyButton.IsEnabled = true;
                }
            }

            // Copies every control back into `_appSettings`, then applies theme and language,
            // saves, and may prompt for a restart. It runs from Apply on Linux and from `Closed`
            // elsewhere.
            void CommitPreferencesDialog()
            {
                // Captured before they are overwritten, so `PromptRestartIfChangedAsync` can
                // compare old and new values.
                var previousAppearance = _appSettings.Appearance;
                var previousLanguageCode = _appSettings.LanguageCode;
                // `DecimalToInt` truncates toward zero, so 12.7 is stored as 12. A null spinner
                // value stores the same default used when the dialog opened.
                _appSettings.MaxFileSizeMb = DecimalToInt(maxFileSize.Value, 100);
                _appSettings.MaxPdfSizeMb = DecimalToInt(maxPdfSize.Value, 100);
                _appSettings.ResultsPerFile = DecimalToInt(resultsPerFile.Value, 10);
                _appSettings.MaxRecentFolders = DecimalToInt(foldersToSave.Value, 100);
                _appSettings.SingleFileTimeoutSeconds = DecimalToInt(singleFileTimeout.Value, 15);
                _appSettings.ReloadLastFolderOnStartup = reloadLastFolderCheck.IsChecked == true;
                // The search bar's checkbox holds this option, and the next save stores it.
                if (_checkSearchFileNames != null)
                {
                    _checkSearchFileNames.IsChecked = searchFileNamesCheck.IsChecked == true;
                }
                // Only an explicit tick counts. A null `IsChecked` stores false.
                _appSettings.IncludeTextFiles = textFilesCheck.IsChecked == true;
                _appSettings.IncludeRtfFiles = rtfFilesCheck.IsChecked == true;
                _appSettings.IncludeDocFiles = docFilesCheck.IsChecked == true;
                _appSettings.IncludeDocxFiles = docxFilesCheck.IsChecked == true;
                _appSettings.IncludePdfFiles = pdfFilesCheck.IsChecked == true;
                _appSettings.IncludeXlsFiles = xlsFilesCheck.IsChecked == true;
                _appSettings.IncludeXlsxFiles = xlsxFilesCheck.IsChecked == true;
                _appSettings.IncludePptFiles = pptFilesCheck.IsChecked == true;
                _appSettings.IncludePptxFiles = pptxFilesCheck.IsChecked == true;
                _appSettings.IncludeOdtFiles = odtFilesCheck.IsChecked == true;
                _appSettings.IncludeOdsFiles = odsFilesCheck.IsChecked == true;
                _appSettings.IncludeWpdFiles = wpdFilesCheck.IsChecked == true;
                _appSettings.IncludeEmailFiles = emailFilesCheck.IsChecked == true;
                _appSettings.IncludeEpubFiles = epubFilesCheck.IsChecked == true;
                _appSettings.IncludeWpsWriterFiles = wpsWriterFilesCheck.IsChecked == true;
                _appSettings.IncludeWpsSpreadsheetFiles = wpsSpreadsheetFilesCheck.IsChecked == true;
                _appSettings.IncludeWpsPresentationFiles = wpsPresentationFilesCheck.IsChecked == true;
                _appSettings.IncludeOfdFiles = ofdFilesCheck.IsChecked == true;
                _appSettings.IncludeXmindFiles = xmindFilesCheck.IsChecked == true;
                _appSettings.IncludeCnkiFiles = cnkiFilesCheck.IsChecked == true;
                _appSettings.IncludeAudioFiles = audioFilesCheck.IsChecked == true;
                _appSettings.IncludeVideoFiles = videoFilesCheck.IsChecked == true;
                _appSettings.IncludeImageFiles = imageFilesCheck.IsChecked == true;
                // Empty or whitespace-only text is stored as a comma. A separator made only of
                // whitespace, such as a single tab, therefore becomes ",".
                _appSettings.ExportSeparator = string.IsNullOrWhiteSpace(separatorBox.Text) ? "," : separatorBox.Text;
                _appSettings.ExportUseQuotes = quotesCheck.IsChecked == true;
                _appSettings.EnableDiagnosticLogging = logCheck.IsChecked == true;
                // With no selection, the code falls back to Light for appearance and to the
                // localization manager's default code for language.
                _appSettings.Appearance = (appearanceCombo.SelectedItem as AppearanceOption)?.Value ?? AppearanceLight;
                _appSettings.LanguageCode = (languageCombo.SelectedItem as SupportedLanguage)?.Code
                    ?? SharedLocalizationManager.DefaultLanguageCode;
                // The theme and language take effect before saving. `ApplyLocalization` runs after
                // `Configure`, so it picks up the new language.
                ApplyConfiguredThemeVariant();
                SharedLocalizationManager.Configure(_appSettings.LanguageCode);
                ApplyLocalization();
                SaveSearchSettings();
                // Fire-and-forget: the commit does not wait for the restart prompt, and the flag
                // is cleared right after.
                _ = PromptRestartIfChangedAsync(previousAppearance, previousLanguageCode);
                // Clearing the flag does not disable the Apply button by itself.
                // `UpdateLinuxApplyState` copies the flag to the button on the next tab switch.
                linuxPreferencesDirty = false;
            }

            // Does nothing until the Apply bar has assigned `linuxApplyButton`, which happens only
            // on Linux.
            void UpdateLinuxApplyState()
            {
                if (linuxApplyButton is not null)
                {
                    linuxApplyButton.IsEnabled = linuxPreferencesDirty;
                }
            }

            // The index is clamped here as well, because the tab header calls this directly. The
            // call also syncs the Apply button, which disables it on the first call, before any
            // change.
            void ShowTabContent(int index)
            {
                index = Math.Clamp(index, 0, preferencesDialogHeights.Length - 1);
                HighlightTab(tabButtons, index);
                dialog.Height = preferencesDialogHeights[index];
                // The default arm is unreachable after the clamp, but it keeps the switch total.
                contentHost.Content = index switch
                {
                    0 => generalContent,
                    1 => fileTypesContent,
                    2 => exportContent,
                    _ => generalContent
                };
                UpdateLinuxApplyState();
            }

            // Sets the "all" box to match the 23 type boxes. It returns true only when it had to
            // change the box.
            bool UpdateAllFileTypesIndicator()
            {
                var allChecked = fileTypeChecks.All(check => check.IsChecked == true);
                // Returning early when the state already matches avoids firing the "all" handler
                // on every individual toggle.
                if (allChecked == (allFileTypesCheck.IsChecked == true))
                {
                    return false;
                }

                // With the guard raised, the "all" handler ignores this change and does not
                // bulk-set every type box to the new value.
                updatingAllFileTypes = true;
                allFileTypesCheck.IsChecked = allChecked;
                updatingAllFileTypes = false;
                return true;
            }

            // Hooks every control to the dirty flag and links the "all" box to the type boxes in
            // both directions.
            void WirePreferenceChanges()
            {
                // If the user ticks "all" while some types are unticked, setting the first type
                // box makes the indicator briefly untick "all". The loop keeps using the captured
                // value, and setting the last box ticks "all" again, so the end state is
                // consistent.
                allFileTypesCheck.IsCheckedChanged += (_, _) =>
                {
                    if (updatingAllFileTypes)
                        return;
                    // The target value is read once before the loop, so the indicator's changes to
                    // the "all" box during the loop do not alter what the remaining boxes receive.
                    var all = allFileTypesCheck.IsChecked == true;
                    updatingAllFileTypes = true;
                    foreach (var check in fileTypeChecks)
                        check.IsChecked = all;
                    updatingAllFileTypes = false;
                    MarkLinuxPreferencesDirty();
                };

                // A single type toggle re-derives the "all" box. For example, unticking PDF while
                // "all" is ticked unticks "all", and ticking the last unticked type ticks it.
                foreach (var check in fileTypeChecks)
                {
                    check.IsCheckedChanged += (_, _) =>
                    {
                        _ = UpdateAllFileTypesIndicator();
                        MarkLinuxPreferencesDirty();
                    };
                }

                // These controls only mark the dialog dirty. Their values are read back only at
                // commit time.
                searchFileNamesCheck.IsCheckedChanged += (_, _) => MarkLinuxPreferencesDirty();
                reloadLastFolderCheck.IsCheckedChanged += (_, _) => MarkLinuxPreferencesDirty();
                logCheck.IsCheckedChanged += (_, _) => MarkLinuxPreferencesDirty();
                quotesCheck.IsCheckedChanged += (_, _) => MarkLinuxPreferencesDirty();
                appearanceCombo.SelectionChanged += (_, _) => MarkLinuxPreferencesDirty();
                languageCombo.SelectionChanged += (_, _) => MarkLinuxPreferencesDirty();
                maxFileSize.ValueChanged += (_, _) => MarkLinuxPreferencesDirty();
                maxPdfSize.ValueChanged += (_, _) => MarkLinuxPreferencesDirty();
                resultsPerFile.ValueChanged += (_, _) => MarkLinuxPreferencesDirty();
                foldersToSave.ValueChanged += (_, _) => MarkLinuxPreferencesDirty();
                singleFileTimeout.ValueChanged += (_, _) => MarkLinuxPreferencesDirty();
                separatorBox.TextChanged += (_, _) => MarkLinuxPreferencesDirty();
            }

            // Commit on close runs for every close path, because nothing here distinguishes how
            // the window was dismissed.
            void WirePreferenceChangesWithCommitOnClose()
            {
                WirePreferenceChanges();
                // Runs after the window has closed and before the awaited `ShowDialog` call
                // returns.
                dialog.Closed += (_, _) => CommitPreferencesDialog();
            }

            // The out parameter assigns the captured `linuxApplyButton`, which links the dirty
            // tracking to the created button.
            Border CreateLinuxApplyBar()
            {
                return CreateLinuxPreferenceApplyBar(() => CommitPreferencesDialog(), out linuxApplyButton);
            }

            // The category bar docks at the top. It is added first so it keeps its place above the
            // page host.
            var preferencesPanel = new DockPanel
            {
                Background = DialogBackgroundBrush(),
                Children =
                {
                    categoryBar
                }
            };
            DockPanel.SetDock(categoryBar, Dock.Top);
            // The Apply bar must be added before `contentHost`. The last child of a `DockPanel`
            // fills the remaining space, so adding the bar later would let it take the middle
            // area.
            if (useLinuxCommitButtons)
            {
                var applyBar = CreateLinuxApplyBar();
                DockPanel.SetDock(applyBar, Dock.Bottom);
                preferencesPanel.Children.Add(applyBar);
            }
            // Added last so the page host takes all space between the header and the optional
            // Apply bar.
            preferencesPanel.Children.Add(contentHost);
            dialog.Content = preferencesPanel;
            // Selects the first page after `dialog`, `contentHost` and the Apply button all exist,
            // because `ShowTabContent` uses each of them.
            ShowTabContent(Math.Clamp(selectedIndex, 0, 2));

            // Modal over the main window. On non-Linux systems the settings are already committed
            // when this completes.
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// `decimal.ToInt32` drops the fraction, so 3.9 becomes 3. It would throw outside the int
        /// range, but the spinners' maximums stay far inside it.
        /// </summary>
        private static int DecimalToInt(decimal? value, int fallback)
        {
            return value.HasValue ? decimal.ToInt32(value.Value) : fallback;
        }

        /// <summary>
        /// Skips null because the main window's checkbox fields are nullable.
        /// </summary>
        private static void SetCheckBoxForeground(CheckBox? checkBox, IBrush foreground)
        {
            if (checkBox != null)
            {
                checkBox.Foreground = foreground;
            }
        }

        /// <summary>
        /// Recolours the six search-bar checkboxes of the main window. As in the dialog, the "dark"
        /// class is set only under the macOS-style UI; otherwise it is cleared.
        /// </summary>
        private void ApplyMainCheckBoxTheme(bool dark, IBrush foreground)
        {
            // Computed once outside the loop, so all six checkboxes get the same class state.
            bool macDark = PlatformProfile.UseMacUi && dark;
            foreach (var check in new[]
                     {
                         _checkCaseSensitive,
                         _checkMatchWord,
                         _checkAnyWords,
                         _checkExactPhrase,
                         _checkSearchFileNames,
                         _checkIncludeSubfolders
                     })
            {
                SetCheckBoxForeground(check, foreground);
                SetControlClass(check, "dark", macDark);
            }
        }
    }
}
