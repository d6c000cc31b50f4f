/*
 * Wires the main window's toolbar buttons, check boxes, combo boxes and menu items to their
 * handlers, fills them with localized text, and shapes the menus for the platform and the
 * distribution. InitializeControls runs the startup sequence: logging, license state and recent
 * folders come first, then localization, menu layout, saved settings and the home view, and
 * finally an optional reload of the last folder. ApplyPlatformMenuLayout ends by installing a
 * native macOS window menu, guarded by _nativeMenuInstalled so a successful install is not
 * repeated. Control fields are null-checked throughout, so an absent control is skipped rather
 * than throwing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ValsaTec;

public partial class MainWindow
{
    /// <summary>
    /// Several handlers serve more than one control, such as OnReloadClick for both reload buttons,
    /// and the six search check boxes share OnSearchOptionChanged. A second call adds every
    /// subscription again, so each handler would then run twice per click.
    /// </summary>
    private void AttachEventHandlersSafe()
    {
        if (_btnSearch != null) _btnSearch.Click += OnSearchClick;
        if (_textSearchTerms != null) _textSearchTerms.KeyDown += OnSearchTextKeyDown;
        if (_btnBrowse != null) _btnBrowse.Click += OnBrowseClick;
        if (_btnReload != null) _btnReload.Click += OnReloadClick;
        if (_btnReloadToolbar != null) _btnReloadToolbar.Click += OnReloadClick;
        if (_btnBack != null) _btnBack.Click += OnBackClick;
        if (_btnForward != null) _btnForward.Click += OnForwardClick;
        if (_btnHome != null) _btnHome.Click += OnHomeClick;
        if (_btnStop != null) _btnStop.Click += OnStopClick;
        if (_btnOptions != null) _btnOptions.Click += OnOptionsClick;
        if (_btnFileTypes != null) _btnFileTypes.Click += OnFileTypesClick;
        if (_checkCaseSensitive != null) _checkCaseSensitive.IsCheckedChanged += OnSearchOptionChanged;
        if (_checkMatchWord != null) _checkMatchWord.IsCheckedChanged += OnSearchOptionChanged;
        if (_checkAnyWords != null) _checkAnyWords.IsCheckedChanged += OnSearchOptionChanged;
        if (_checkExactPhrase != null) _checkExactPhrase.IsCheckedChanged += OnSearchOptionChanged;
        if (_checkSearchFileNames != null) _checkSearchFileNames.IsCheckedChanged += OnSearchOptionChanged;
        if (_checkIncludeSubfolders != null) _checkIncludeSubfolders.IsCheckedChanged += OnSearchOptionChanged;
        if (_comboOrderBy != null) _comboOrderBy.SelectionChanged += OnOrderByChanged;
        if (_comboSearchMode != null) _comboSearchMode.SelectionChanged += OnSearchModeChanged;
        if (_btnZoomIn != null) _btnZoomIn.Click += OnZoomInClick;
        if (_btnZoomOut != null) _btnZoomOut.Click += OnZoomOutClick;
        if (_btnImport != null) _btnImport.Click += OnImportClick;
        if (_btnExport != null) _btnExport.Click += OnExportTextClick;
        if (_btnCsvExport != null) _btnCsvExport.Click += OnExportCsvClick;
        if (_btnPrint != null) _btnPrint.Click += OnPrintClick;
        if (_btnLicenseToolbar != null) _btnLicenseToolbar.Click += OnLicenseClick;
        if (_btnHelpToolbar != null) _btnHelpToolbar.Click += OnHelpClick;

        // The mac application-menu items reuse the handlers of their File, Settings and Help
        // counterparts; for example, TormeRa/Settings runs OnOptionsClick just like
        // Settings/General.
        AttachMenuItemClick(_menuMacAbout, "TormeRa/About", OnAboutClick);
        AttachMenuItemClick(_menuMacCheckForUpdates, "TormeRa/Check for Updates", OnCheckForUpdatesClick);
        AttachMenuItemClick(_menuMacPreferences, "TormeRa/Settings", OnOptionsClick);
        AttachMenuItemClick(_menuMacLicense, "TormeRa/License", OnLicenseClick);
        AttachMenuItemClick(_menuMacQuit, "TormeRa/Quit", OnExitClick);
        AttachMenuItemClick(_menuNewSearch, "File/New Search Terms", OnNewSearchClick);
        AttachMenuItemClick(_menuSelectFolder, "File/Select Folder", OnBrowseClick);
        AttachMenuItemClick(_menuImportTerms, "File/Import Search Terms", OnImportClick);
        AttachMenuItemClick(_menuAddTerms, "File/Add Search Terms", OnAddTermsClick);
        AttachMenuItemClick(_menuExportText, "File/Export Text", OnExportTextClick);
        AttachMenuItemClick(_menuExportCsv, "File/Export CSV", OnExportCsvClick);
        AttachMenuItemClick(_menuPrint, "File/Print", OnPrintClick);
        AttachMenuItemClick(_menuExit, "File/Exit", OnExitClick);
        AttachMenuItemClick(_menuCut, "Edit/Cut", OnCutClick);
        AttachMenuItemClick(_menuCopy, "Edit/Copy", OnCopyClick);
        AttachMenuItemClick(_menuPaste, "Edit/Paste", OnPasteClick);
        AttachMenuItemClick(_menuSelectAll, "Edit/Select All", OnSelectAllClick);
        AttachMenuItemClick(_menuFind, "Edit/Find", OnFindClick);
        AttachMenuItemClick(_menuBack, "View/Back", OnBackClick);
        AttachMenuItemClick(_menuForward, "View/Forward", OnForwardClick);
        AttachMenuItemClick(_menuHome, "View/Home", OnHomeClick);
        AttachMenuItemClick(_menuZoomIn, "View/Zoom In", OnZoomInClick);
        AttachMenuItemClick(_menuZoomOut, "View/Zoom Out", OnZoomOutClick);
        AttachMenuItemClick(_menuViewLog, "View/TormeRa Log", OnViewLogClick);
        AttachMenuItemClick(_menuStopReading, "Tools/Stop Reading Files", OnStopClick);
        AttachMenuItemClick(_menuReload, "Tools/Reload", OnReloadClick);
        AttachMenuItemClick(_menuClearRecent, "Tools/Clear Recent", OnClearRecentClick);
        AttachMenuItemClick(_menuReset, "Tools/Reset Settings", OnResetClick);
        AttachMenuItemClick(_menuGeneralOptions, "Settings/General", OnOptionsClick);
        AttachMenuItemClick(_menuFileTypesOptions, "Settings/File Types", OnFileTypesClick);
        AttachMenuItemClick(_menuExportOptions, "Settings/Export", OnExportOptionsClick);
        AttachMenuItemClick(_menuLicense, "Help/License", OnLicenseClick);
        AttachMenuItemClick(_menuHelp, "Help/TormeRa Help", OnHelpClick);
        AttachMenuItemClick(_menuFaq, "Help/FAQ", OnFaqClick);
        AttachMenuItemClick(_menuSupport, "Help/Support", OnSupportClick);
        AttachMenuItemClick(_menuCheckForUpdates, "Help/Check for Updates", OnCheckForUpdatesClick);
        AttachMenuItemClick(_menuAbout, "Help/About", OnAboutClick);

        if (_comboFolders != null) _comboFolders.SelectionChanged += OnFolderSelectionChanged;
        // Runs after all wiring; InstallNativeMenuIfNeeded calls it again once the native menu has
        // been mounted.
        UpdateHistoryButtons();
    }

    /// <summary>
    /// Wraps the handler in a lambda instead of subscribing it directly, so the sender can be
    /// adjusted before the handler sees it; a null item means nothing is subscribed.
    /// </summary>
    private void AttachMenuItemClick(MenuItem? item, string actionName, EventHandler<RoutedEventArgs> handler)
    {
        if (item == null)
            return;

        item.Click += (sender, args) =>
        {
            // A null sender is replaced by the window, so handlers reached from a menu click
            // always receive a non-null sender.
            handler.Invoke(sender ?? this, args);
        };
    }

    /// <summary>
    /// The order matters. Localization runs before ApplyPlatformMenuLayout and
    /// ApplySettingsToControls, so headers are set before menus are hidden and before saved
    /// selections are applied. The ready status is shown before any folder load begins.
    /// </summary>
    private void InitializeControls()
    {
        InitLogFile();
        // On macOS with the App application type, the native application menu's language is
        // updated before the window's own menus are localized.
        if (OperatingSystem.IsMacOS() && Application.Current is App app)
        {
            app.UpdateNativeApplicationMenuLanguage();
        }
        InitializeLicenseState();
        LoadRecentFolders();
        ApplyLocalization();
        ApplyPlatformMenuLayout();
        ApplySettingsToControls();
        DisplayHome();
        UpdateStatus(L("AvaloniaStatusReady"));
        // Only the first recent folder is considered, and an empty list yields null, so nothing
        // loads. The load is started without awaiting, so startup returns while it runs and its
        // exceptions are not observed here.
        if (_appSettings.ReloadLastFolderOnStartup && _appSettings.RecentFolders.FirstOrDefault() is { } lastFolder)
        {
            _ = LoadFolderAsync(lastFolder.FolderPath, false);
        }
    }

    /// <summary>
    /// Every text comes from L with a resource key. Menu headers and tool tips go through
    /// SetMenuHeader and SetToolTip; other controls have their Watermark, Content, PlaceholderText
    /// or Text set directly.
    /// </summary>
    private void ApplyLocalization()
    {
        SetMenuHeader(_menuTormeRa, "TormeRa");
        SetMenuHeader(_menuMacAbout, "AvaloniaAboutMenu");
        SetMenuHeader(_menuMacCheckForUpdates, "AvaloniaCheckForUpdatesMenu");
        SetMenuHeader(_menuMacPreferences, "AvaloniaPreferencesMenu");
        SetMenuHeader(_menuMacLicense, "AvaloniaLicenseMenu");
        SetMenuHeader(_menuMacQuit, "AvaloniaQuitMenu");
        SetMenuHeader(_menuFile, "AvaloniaFileMenu");
        SetMenuHeader(_menuNewSearch, "AvaloniaNewSearchTermsMenu");
        SetMenuHeader(_menuSelectFolder, "AvaloniaSelectFolderToSearchMenu");
        SetMenuHeader(_menuImportTerms, "AvaloniaImportSearchTermsMenu");
        SetMenuHeader(_menuAddTerms, "AvaloniaAddSearchTermsMenu");
        SetMenuHeader(_menuExportText, "AvaloniaExportTextMenu");
        SetMenuHeader(_menuExportCsv, "AvaloniaExportCsvMenu");
        SetMenuHeader(_menuPrint, "AvaloniaPrintMenu");
        SetMenuHeader(_menuExit, "AvaloniaExitMenu");

        SetMenuHeader(_menuEdit, "AvaloniaEditMenu");
        SetMenuHeader(_menuCut, "AvaloniaCutMenu");
        SetMenuHeader(_menuCopy, "AvaloniaCopyMenu");
        SetMenuHeader(_menuPaste, "AvaloniaPasteMenu");
        SetMenuHeader(_menuSelectAll, "AvaloniaSelectAllMenu");
        SetMenuHeader(_menuFind, "AvaloniaFindMenu");

        SetMenuHeader(_menuView, "AvaloniaViewMenu");
        SetMenuHeader(_menuBack, "AvaloniaBackMenu");
        SetMenuHeader(_menuForward, "AvaloniaForwardMenu");
        SetMenuHeader(_menuHome, "AvaloniaHomeMenu");
        SetMenuHeader(_menuZoomIn, "AvaloniaZoomInMenu");
        SetMenuHeader(_menuZoomOut, "AvaloniaZoomOutMenu");
        SetMenuHeader(_menuViewLog, "AvaloniaTormeRaLogMenu");

        SetMenuHeader(_menuTools, "AvaloniaToolsMenu");
        SetMenuHeader(_menuStopReading, "AvaloniaStopProcessingFilesMenu");
        SetMenuHeader(_menuReload, "AvaloniaReloadFilesMenu");
        SetMenuHeader(_menuClearRecent, "AvaloniaClearRecentFoldersMenu");
        SetMenuHeader(_menuReset, "AvaloniaResetSettingsMenu");

        SetMenuHeader(_menuOptions, "AvaloniaOptionsMenu");
        SetMenuHeader(_menuGeneralOptions, "AvaloniaGeneralOptionsMenu");
        SetMenuHeader(_menuFileTypesOptions, "AvaloniaFileTypesMenu");
        SetMenuHeader(_menuExportOptions, "AvaloniaExportMenu");

        SetMenuHeader(_menuHelpTop, "AvaloniaHelpMenu");
        SetMenuHeader(_menuLicense, "AvaloniaLicenseMenu");
        SetMenuHeader(_menuHelp, "AvaloniaTormeRaHelpMenu");
        SetMenuHeader(_menuFaq, "AvaloniaFaqMenu");
        SetMenuHeader(_menuSupport, "AvaloniaSupportMenu");
        SetMenuHeader(_menuCheckForUpdates, "AvaloniaCheckForUpdatesMenu");
        SetMenuHeader(_menuAbout, "AvaloniaAboutMenu");

        if (_textSearchTerms != null) _textSearchTerms.Watermark = L("AvaloniaSearchPlaceholder");
        if (_btnSearch != null) _btnSearch.Content = L("AvaloniaSearchButton");
        if (_comboFolders != null) _comboFolders.PlaceholderText = L("AvaloniaFolderPlaceholder");
        if (_btnBrowse != null) _btnBrowse.Content = L("AvaloniaChooseButton");
        if (_btnReload != null) _btnReload.Content = L("AvaloniaReloadButton");
        if (_orderByLabel != null) _orderByLabel.Text = L("AvaloniaOrderByLabel");
        if (_searchModeLabel != null) _searchModeLabel.Text = L("AvaloniaSearchModeLabel");
        if (_checkCaseSensitive != null) _checkCaseSensitive.Content = L("AvaloniaCaseSensitive");
        if (_checkMatchWord != null) _checkMatchWord.Content = L("AvaloniaMatchWord");
        if (_checkAnyWords != null) _checkAnyWords.Content = L("AvaloniaAnyOfWords");
        if (_checkExactPhrase != null) _checkExactPhrase.Content = L("AvaloniaExactPhrase");
        if (_checkSearchFileNames != null) _checkSearchFileNames.Content = L("AvaloniaSearchFileNames");
        if (_checkIncludeSubfolders != null) _checkIncludeSubfolders.Content = L("AvaloniaIncludeSubfolders");

        if (_comboOrderBy != null)
        {
            // The selection is read before relabelling so it can be restored afterwards.
            int orderIndex = _comboOrderBy.SelectedIndex;
            string[] orderByValues = { L("Form1OrderRelevance"), L("Form1OrderDate"), L("Form1OrderFileName") };
            // The loop stops at the shorter of the item count and the label count, so a combo with
            // two items gets only the first two labels, and any item beyond three keeps its old
            // text.
            for (int i = 0; i < _comboOrderBy.Items.Count && i < orderByValues.Length; i++)
            {
                if (_comboOrderBy.Items[i] is ComboBoxItem item) item.Content = orderByValues[i];
            }

            // The index saved before the loop is selected again through -1, so the shown item
            // takes its new label; the flag keeps the two changes out of the settings. The clamp
            // keeps it within the three order options; a saved -1 (nothing selected) becomes 0.
            _applyingSettingsToControls = true;
            _comboOrderBy.SelectedIndex = -1;
            _comboOrderBy.SelectedIndex = Math.Clamp(orderIndex, 0, 2);
            _applyingSettingsToControls = false;
        }

        if (_comboSearchMode != null)
        {
            // As with the order combo, the selection is saved before its items are relabelled.
            int modeIndex = _comboSearchMode.SelectedIndex;
            string[] modeValues = { L("AvaloniaSearchModeTormeRa"), L("AvaloniaSearchModeSpotlight") };
            for (int i = 0; i < _comboSearchMode.Items.Count && i < modeValues.Length; i++)
            {
                if (_comboSearchMode.Items[i] is ComboBoxItem item) item.Content = modeValues[i];
            }

            // When the Spotlight provider is unavailable, the mode combo and its label are hidden
            // and the combo is also disabled, so it cannot be reached by keyboard.
            bool spotlightAvailable = _spotlightSearchProvider.IsAvailable;
            _comboSearchMode.IsVisible = spotlightAvailable;
            _comboSearchMode.IsEnabled = spotlightAvailable;
            if (_searchModeLabel != null) _searchModeLabel.IsVisible = spotlightAvailable;
            // Examples: a saved 1 with Spotlight available stays 1; the same 1 without Spotlight
            // becomes 0; a -1 (nothing selected) becomes 0 in either case.
            _comboSearchMode.SelectedIndex = spotlightAvailable ? Math.Clamp(modeIndex, 0, 1) : 0;
        }

        // Tool tips are set only on toolbar buttons; the text buttons above receive localized
        // Content instead.
        SetToolTip(_btnBack, "AvaloniaToolbarBack");
        SetToolTip(_btnForward, "AvaloniaToolbarForward");
        SetToolTip(_btnHome, "AvaloniaToolbarHome");
        SetToolTip(_btnStop, "AvaloniaToolbarStop");
        SetToolTip(_btnReloadToolbar, "AvaloniaToolbarReload");
        SetToolTip(_btnOptions, "AvaloniaToolbarPreferences");
        SetToolTip(_btnFileTypes, "AvaloniaToolbarFileTypes");
        SetToolTip(_btnZoomIn, "AvaloniaToolbarZoomIn");
        SetToolTip(_btnZoomOut, "AvaloniaToolbarZoomOut");
        SetToolTip(_btnImport, "AvaloniaToolbarImport");
        SetToolTip(_btnExport, "AvaloniaToolbarExportText");
        SetToolTip(_btnCsvExport, "AvaloniaToolbarExportCsv");
        SetToolTip(_btnPrint, "AvaloniaToolbarPrint");
        SetToolTip(_btnLicenseToolbar, "AvaloniaToolbarLicense");
        SetToolTip(_btnHelpToolbar, "AvaloniaToolbarHelp");
    }

    /// <summary>
    /// Layout first, then distribution overrides, then the enabled state of the update items, and
    /// the native menu last. The store block must come after the mac-layout assignments, because it
    /// turns off items those lines may have just made visible.
    /// </summary>
    private void ApplyPlatformMenuLayout()
    {
        bool macLayout = UseMacMenuLayout();
        bool snapshotStoreApp = AppStoreDistribution.IsEnabled;
        bool installUpdaterSupported = IsUpdateCheckSupportedOnThisPlatform();

        // The TormeRa application menu appears only in the mac layout, where it holds About, Check
        // for Updates, Settings, License and Quit.
        if (_menuTormeRa != null) _menuTormeRa.IsVisible = macLayout;

        // These are exactly the items the application menu duplicates, so in the mac layout they
        // and their separators are hidden from Options, File and Help to avoid showing them twice.
        if (_menuOptions != null) _menuOptions.IsVisible = !macLayout;
        if (_menuExit != null) _menuExit.IsVisible = !macLayout;
        // The bar's visibility follows UseNativeMacMenu, not UseMacUi, so a mac layout can still
        // show the in-window bar when the native menu is not used.
        if (_menuBar != null) _menuBar.IsVisible = !PlatformProfile.UseNativeMacMenu;

        if (_menuLicense != null) _menuLicense.IsVisible = !macLayout;
        if (_menuCheckForUpdates != null) _menuCheckForUpdates.IsVisible = !macLayout;
        if (_menuAbout != null) _menuAbout.IsVisible = !macLayout;
        if (_menuHelpLicenseSeparator != null) _menuHelpLicenseSeparator.IsVisible = !macLayout;
        if (_menuHelpUpdateSeparator != null) _menuHelpUpdateSeparator.IsVisible = !macLayout;
        if (_menuHelpAboutSeparator != null) _menuHelpAboutSeparator.IsVisible = !macLayout;

        // For store distribution, update and license entries are hidden in both menu layouts,
        // along with the toolbar license button.
        bool hideSnapshotLicenseUi = snapshotStoreApp;
        if (hideSnapshotLicenseUi)
        {
            if (_menuMacCheckForUpdates != null) _menuMacCheckForUpdates.IsVisible = false;
            if (_menuCheckForUpdates != null) _menuCheckForUpdates.IsVisible = false;
            if (_menuHelpUpdateSeparator != null) _menuHelpUpdateSeparator.IsVisible = false;
            if (_menuMacLicense != null) _menuMacLicense.IsVisible = false;
            if (_menuLicense != null) _menuLicense.IsVisible = false;
            if (_menuHelpLicenseSeparator != null) _menuHelpLicenseSeparator.IsVisible = false;
            if (_btnLicenseToolbar != null) _btnLicenseToolbar.IsVisible = false;
        }

        // This sets IsEnabled, not visibility. In a store build
        // IsUpdateCheckSupportedOnThisPlatform returns false, so these items end up both hidden
        // and disabled.
        bool updateCheckSupported = installUpdaterSupported;
        if (_menuMacCheckForUpdates != null) _menuMacCheckForUpdates.IsEnabled = updateCheckSupported;
        if (_menuCheckForUpdates != null) _menuCheckForUpdates.IsEnabled = updateCheckSupported;

        // Runs last so the native menu is built after headers and visibility have been set.
        InstallNativeMenuIfNeeded();
    }

    /// <summary>
    /// Store builds report no support. Linux asks _linuxUpdateChecker, and every other OS,
    /// including Windows, asks _macAutoUpdater.IsSupported.
    /// </summary>
    private bool IsUpdateCheckSupportedOnThisPlatform()
    {
        if (AppStoreDistribution.IsEnabled)
            return false;

        return OperatingSystem.IsLinux()
            ? _linuxUpdateChecker.IsSupported
            : _macAutoUpdater.IsSupported;
    }

    /// <summary>
    /// Mac layout follows PlatformProfile.UseMacUi rather than a runtime OS check, unlike
    /// InstallNativeMenuIfNeeded.
    /// </summary>
    private static bool UseMacMenuLayout()
    {
        return PlatformProfile.UseMacUi;
    }

    /// <summary>
    /// Returns on any non-macOS runtime, or once a menu has been installed.
    /// </summary>
    private void InstallNativeMenuIfNeeded()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || _nativeMenuInstalled)
            return;

        try
        {
            if (Application.Current != null)
            {
                // The application name is set before the menu is built.
                Application.Current.Name = "TormeRa";
            }

            _nativeWindowMenu = BuildNativeWindowMenu();
            NativeMenu.SetMenu(this, _nativeWindowMenu);
            // The flag is set only after SetMenu succeeds, so a failed attempt leaves it false and
            // a later call tries again.
            _nativeMenuInstalled = true;
            UpdateHistoryButtons();
        }
        catch
        {
            // Keep the window usable even if the native menu cannot be mounted.
            _nativeMenuInstalled = false;
        }
    }
}
