/*
 * Builds the main window: it loads the AXAML, binds each named control to a field, creates the two
 * HTML result panels, and applies Linux and macOS layout changes. Setup runs in a fixed order. The
 * constructor calls InitializeComponent, which loads the markup, runs BuildLayout, looks up
 * controls and adjusts Linux icons and spacing. Next, the in-window menu is removed on macOS. When
 * the window opens, InitializeControls runs, a log line is written, and only then are event
 * handlers attached. The fields hold window-wide state for navigation history, zoom, recent
 * folders, licensing and search.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Newtonsoft.Json;
using TormeRa;
using TormeRa.Licensing;
using ValsaTec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace ValsaTec
{
    public partial class MainWindow : Window
    {
        public FileLoader fileLoader = new FileLoader();
        protected int progressWidthIncrease = 1;
        protected int progressPercentIncrease = 2;
        private readonly List<NativeMenu> _retainedNativeMenus = new();
        private List<NavigationEntry> historyList = new();
        /// <summary>
        /// -1 means the history is empty; the counter indexes historyList.
        /// </summary>
        private int historyCounter = -1;
        public string selectedFolderPath = "";
        private List<string> _recentFolders = new();
        /// <summary>
        /// Zoom is kept as a percentage, 100 being normal size.
        /// </summary>
        private int _zoomLevel = 100;
        private string _currentContextFilePath = "";
        private string _pendingContextScrollElementId = "";

        private AvaloniaAppSettings _appSettings = new();
        public Dictionary<string, (string FilePath, int FileId)> dicReadFoldersIds = new();
        private string _cacheDirectory = "";

        // License management fields
        private StoredLicense _storedLicense = new();
        /// <summary>
        /// Starts in trial mode until a stored license is evaluated.
        /// </summary>
        private TrialEvaluation _trialEvaluation = new TrialEvaluation { Mode = ApplicationMode.Trial };

        private ClassSearchText classSearchText = new ClassSearchText();

        // ---------- avalonia search -------
        public Dictionary<string, List<string>> searchResult = App.searchResult;
        private string _currentContextHtml = "";
        private readonly SpotlightIndexedSearchProvider _spotlightSearchProvider = new();
        private readonly MacAutoUpdater _macAutoUpdater = new();
        private readonly LinuxUpdateChecker _linuxUpdateChecker = new();
        private readonly List<IndexedSearchResult> _spotlightCandidates = new();
        private readonly List<FileData> _spotlightLoadedFiles = new();
        private string _spotlightSearchedWords = "";
        private SearchOptions _spotlightSearchOptions = new();
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so two paths that differ only in letter case
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, string> _pendingSecurityScopedBookmarks = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _loadedKeywordsList = new List<string>();
        private string _loadedKeywordsSearchLabel = "";



        // -- avalonia --

        // Parameterless constructor for AXAML
        public MainWindow()
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            // The designer previewer gets only the loaded AXAML; platform menu changes, logging
            // and handlers are skipped there.
            if (!Avalonia.Controls.Design.IsDesignMode)
            {
                // This runs in the constructor, after InitializeComponent has looked up _menuBar,
                // so the menu is gone before the window is first shown.
                RemoveInWindowMenuForNativeMacMenu();
                // Control setup and event wiring wait for Opened so they run against a loaded,
                // shown window rather than inside the constructor.
                Opened += (_, _) =>
                {
                    // Initialize Avalonia UI controls
                    InitializeControls();
                    // The log line is written after InitializeControls and before any handler is
                    // attached.
                    LogToFile($"TormeRa 7.5 channel={Constants.DistributionChannel}");
                    // Handlers are wired last, once InitializeControls has finished setting up the
                    // controls.
                    AttachEventHandlersSafe();
                };
            }
        }



        /// <summary>
        /// On macOS the window menu is replaced by the native menu, so the in-window Menu is hidden
        /// and also detached from its parent panel; once detached it takes no layout space. Does
        /// nothing on other platforms or when the menu control was not found.
        /// </summary>
        private void RemoveInWindowMenuForNativeMacMenu()
        {
            // FindControl returns null when no control has the given name, so a missing MenuBar
            // element turns this method into a no-op.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || _menuBar == null)
            {
                return;
            }

            _menuBar.IsVisible = false;
            if (_menuBar.Parent is Panel parent)
            {
                // Hiding alone would leave the menu in the panel's child list; removing it takes
                // it out of the layout entirely.
                parent.Children.Remove(_menuBar);
            }
        }

        /// <summary>
        /// BuildLayout runs right after the markup is loaded and before every FindControl lookup,
        /// so the lookups can find controls that BuildLayout adds or rearranges. Any control that
        /// is not found leaves its field null, which is why later steps check for null. Both HTML
        /// panels are created in code, wrapped as controls and placed in their hosts. Both send
        /// LinkClicked to the same OnWebViewLinkClicked handler. On Linux, SizeChanged resets the
        /// result columns to half each on every resize. The cancellation source, the Help instance
        /// and the link handlers are set up only outside the designer.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            BuildLayout();
            _textSearchTerms = this.FindControl<TextBox>("TextBoxSearchText");
            _btnSearch = this.FindControl<Button>("BtnSearch");
            _btnBrowse = this.FindControl<Button>("BtnBrowse");
            _btnReload = this.FindControl<Button>("BtnReload");
            _comboFolders = this.FindControl<ComboBox>("ComboFolders");
            _comboOrderBy = this.FindControl<ComboBox>("ComboOrderBy");
            _comboSearchMode = this.FindControl<ComboBox>("ComboSearchMode");
            _checkCaseSensitive = this.FindControl<CheckBox>("CheckCaseSensitive");
            _checkMatchWord = this.FindControl<CheckBox>("CheckMatchWord");
            _checkAnyWords = this.FindControl<CheckBox>("CheckAnyWords");
            _checkExactPhrase = this.FindControl<CheckBox>("CheckExactPhrase");
            _checkSearchFileNames = this.FindControl<CheckBox>("CheckSearchFileNames");
            _checkIncludeSubfolders = this.FindControl<CheckBox>("CheckIncludeSubfolders");
            _orderByLabel = this.FindControl<TextBlock>("OrderByLabel");
            _searchModeLabel = this.FindControl<TextBlock>("SearchModeLabel");
            _resultsGrid = this.FindControl<Grid>("ResultsGrid");
            _htmlContentHost = this.FindControl<ContentControl>("HtmlContentHost");
            _contextHeader = this.FindControl<Border>("ContextHeader");
            _contextHtmlContentHost = this.FindControl<ContentControl>("ContextHtmlContentHost");
            _contextTitle = this.FindControl<TextBlock>("ContextTitle");
            _statusText = this.FindControl<TextBlock>("StatusText");
            _rootDockPanel = this.FindControl<DockPanel>("RootDockPanel");
            _toolbarBar = this.FindControl<Border>("ToolbarBar");
            _searchBar = this.FindControl<Border>("SearchBar");
            _settingsBar = this.FindControl<Border>("SettingsBar");
            _statusBar = this.FindControl<Border>("StatusBar");
            _mainContentBorder = this.FindControl<Border>("MainContentBorder");
            _contextPanelBorder = this.FindControl<Border>("ContextPanelBorder");
            _resultsSplitter = this.FindControl<GridSplitter>("ResultsSplitter");
            _settingsSeparator1 = this.FindControl<Rectangle>("SettingsSeparator1");
            _settingsSeparator2 = this.FindControl<Rectangle>("SettingsSeparator2");
            _menuBar = this.FindControl<Menu>("MenuBar");
            _toolbarPanel = this.FindControl<StackPanel>("ToolbarPanel");

            _htmlContent = TormeRaHtmlPanelFactory.Create(isMainResultsPanel: true, false);
            _contextHtmlContent = TormeRaHtmlPanelFactory.Create(isMainResultsPanel: false, true);
            _htmlContentHost.Content = TormeRaHtmlPanelFactory.AsControl(_htmlContent);
            _contextHtmlContentHost.Content = TormeRaHtmlPanelFactory.AsControl(_contextHtmlContent);

            // Keep the result panels at 50/50 on Linux after the native WebKit host
            // has been inserted and the window has been measured.
            if (OperatingSystem.IsLinux())
            {
                SizeChanged += (_, _) => ResetResultPanelColumnsToHalf();
            }

            _btnBack = this.FindControl<Button>("BtnBack");
            _btnForward = this.FindControl<Button>("BtnForward");
            _btnHome = this.FindControl<Button>("BtnHome");
            _btnStop = this.FindControl<Button>("BtnStop");
            _btnReloadToolbar = this.FindControl<Button>("BtnReloadToolbar");
            _btnOptions = this.FindControl<Button>("BtnOptions");
            _btnFileTypes = this.FindControl<Button>("BtnFileTypes");
            _btnZoomIn = this.FindControl<Button>("BtnZoomIn");
            _btnZoomOut = this.FindControl<Button>("BtnZoomOut");
            _btnImport = this.FindControl<Button>("BtnImport");
            _btnExport = this.FindControl<Button>("BtnExport");
            _btnCsvExport = this.FindControl<Button>("BtnCsvExport");
            _btnPrint = this.FindControl<Button>("BtnPrint");
            _btnLicenseToolbar = this.FindControl<Button>("BtnLicenseToolbar");
            _btnHelpToolbar = this.FindControl<Button>("BtnHelpToolbar");
            ApplyLinuxToolbarIcons();
            ApplyLinuxControlSpacing();

            _menuTormeRa = this.FindControl<MenuItem>("MenuTormeRa");
            _menuMacAbout = this.FindControl<MenuItem>("MenuMacAbout");
            _menuMacCheckForUpdates = this.FindControl<MenuItem>("MenuMacCheckForUpdates");
            _menuMacPreferences = this.FindControl<MenuItem>("MenuMacPreferences");
            _menuMacLicense = this.FindControl<MenuItem>("MenuMacLicense");
            _menuMacQuit = this.FindControl<MenuItem>("MenuMacQuit");
            _menuFile = this.FindControl<MenuItem>("MenuFile");
            _menuEdit = this.FindControl<MenuItem>("MenuEdit");
            _menuView = this.FindControl<MenuItem>("MenuView");
            _menuTools = this.FindControl<MenuItem>("MenuTools");
            _menuOptions = this.FindControl<MenuItem>("MenuOptions");
            _menuHelpTop = this.FindControl<MenuItem>("MenuHelpTop");
            _menuNewSearch = this.FindControl<MenuItem>("MenuNewSearch");
            _menuSelectFolder = this.FindControl<MenuItem>("MenuSelectFolder");
            _menuImportTerms = this.FindControl<MenuItem>("MenuImportTerms");
            _menuAddTerms = this.FindControl<MenuItem>("MenuAddTerms");
            _menuExportText = this.FindControl<MenuItem>("MenuExportText");
            _menuExportCsv = this.FindControl<MenuItem>("MenuExportCsv");
            _menuPrint = this.FindControl<MenuItem>("MenuPrint");
            _menuExit = this.FindControl<MenuItem>("MenuExit");
            _menuCut = this.FindControl<MenuItem>("MenuCut");
            _menuCopy = this.FindControl<MenuItem>("MenuCopy");
            _menuPaste = this.FindControl<MenuItem>("MenuPaste");
            _menuSelectAll = this.FindControl<MenuItem>("MenuSelectAll");
            _menuFind = this.FindControl<MenuItem>("MenuFind");
            _menuBack = this.FindControl<MenuItem>("MenuBack");
            _menuForward = this.FindControl<MenuItem>("MenuForward");
            _menuHome = this.FindControl<MenuItem>("MenuHome");
            _menuZoomIn = this.FindControl<MenuItem>("MenuZoomIn");
            _menuZoomOut = this.FindControl<MenuItem>("MenuZoomOut");
            _menuViewLog = this.FindControl<MenuItem>("MenuViewLog");
            _menuStopReading = this.FindControl<MenuItem>("MenuStopReading");
            _menuReload = this.FindControl<MenuItem>("MenuReload");
            _menuClearRecent = this.FindControl<MenuItem>("MenuClearRecent");
            _menuReset = this.FindControl<MenuItem>("MenuReset");
            _menuGeneralOptions = this.FindControl<MenuItem>("MenuGeneralOptions");
            _menuFileTypesOptions = this.FindControl<MenuItem>("MenuFileTypesOptions");
            _menuExportOptions = this.FindControl<MenuItem>("MenuExportOptions");
            _menuLicense = this.FindControl<MenuItem>("MenuLicense");
            _menuHelp = this.FindControl<MenuItem>("MenuHelp");
            _menuFaq = this.FindControl<MenuItem>("MenuFaq");
            _menuSupport = this.FindControl<MenuItem>("MenuSupport");
            _menuAbout = this.FindControl<MenuItem>("MenuAbout");
            _menuCheckForUpdates = this.FindControl<MenuItem>("MenuCheckForUpdates");
            _menuHelpLicenseSeparator = this.FindControl<Separator>("MenuHelpLicenseSeparator");
            _menuHelpUpdateSeparator = this.FindControl<Separator>("MenuHelpUpdateSeparator");
            _menuHelpAboutSeparator = this.FindControl<Separator>("MenuHelpAboutSeparator");

            _progressOverlay = this.FindControl<Border>("ProgressOverlay");
            _progressMessage = this.FindControl<TextBlock>("ProgressMessage");
            _fileLoadingProgress = this.FindControl<ProgressBar>("FileLoadingProgress");
            _progressText = this.FindControl<TextBlock>("ProgressText");
            _progressReady = this.FindControl<TextBlock>("ProgressMessageBottom");

            if (!Avalonia.Controls.Design.IsDesignMode)
            {
                ctSource = new CancellationTokenSource();
                cancellationToken = ctSource.Token;

                helpLibrary = new Help();

                if (_htmlContent != null)
                {
                    _htmlContent.LinkClicked += OnWebViewLinkClicked;
                }
                if (_contextHtmlContent != null)
                {
                    _contextHtmlContent.LinkClicked += OnWebViewLinkClicked;
                }
            }
        }

        /// <summary>
        /// Linux-only: widens toolbar spacing to 8 and swaps each toolbar image for the matching
        /// PNG icon.
        /// </summary>
        private void ApplyLinuxToolbarIcons()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return;
            }

            if (_toolbarPanel != null)
            {
                // 8 is the gap between toolbar buttons; it applies only on Linux.
                _toolbarPanel.Spacing = 8;
            }

            // Each call is skipped if its button is null or the button's content is not an Image.
            SetToolbarIcon(_btnBack, "back");
            SetToolbarIcon(_btnForward, "forward");
            SetToolbarIcon(_btnHome, "home");
            SetToolbarIcon(_btnStop, "stop");
            SetToolbarIcon(_btnReloadToolbar, "reload");
            SetToolbarIcon(_btnOptions, "preferences");
            SetToolbarIcon(_btnFileTypes, "file-types");
            SetToolbarIcon(_btnZoomIn, "zoom-in");
            SetToolbarIcon(_btnZoomOut, "zoom-out");
            SetToolbarIcon(_btnImport, "import");
            // Export and license icons use smaller sizes (20 and 18) than the default 22.
            SetToolbarIcon(_btnExport, "export", 20);
            SetToolbarIcon(_btnCsvExport, "csv-export");
            SetToolbarIcon(_btnPrint, "print");
            SetToolbarIcon(_btnLicenseToolbar, "license", 18);
            SetToolbarIcon(_btnHelpToolbar, "help");
        }

        /// <summary>
        /// Only buttons whose Content is already an Image are changed; a null button or text
        /// content is left as is. The icon is loaded from the app's embedded assets, so a missing
        /// file name throws rather than failing silently.
        /// </summary>
        private static void SetToolbarIcon(Button button, string iconName, double size = 22)
        {
            // This pattern test rejects a null button and non-image content in one check, and
            // binds the image for the steps below.
            if (button?.Content is not Image image)
            {
                return;
            }

            // Width and height are fixed to the requested size whatever the PNG's own pixel size
            // is; for example, size 20 gives a 20×20 image.
            image.Width = size;
            image.Height = size;
            image.Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(
                new Uri($"avares://TormeRa/Assets/LucideToolbar/{iconName}.png")));
        }

        /// <summary>
        /// Linux-only: gives each search option checkbox a left margin of 20.
        /// </summary>
        private void ApplyLinuxControlSpacing()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return;
            }

            // All six checkboxes get the same left offset. Their top, right and bottom margins
            // stay as they were.
            SetLeftMargin(_checkCaseSensitive, 20);
            SetLeftMargin(_checkMatchWord, 20);
            SetLeftMargin(_checkAnyWords, 20);
            SetLeftMargin(_checkExactPhrase, 20);
            SetLeftMargin(_checkSearchFileNames, 20);
            SetLeftMargin(_checkIncludeSubfolders, 20);
        }

        /// <summary>
        /// Replaces only the left margin and keeps top, right and bottom; e.g. a margin of
        /// (4,2,6,2) becomes (20,2,6,2). A null control is ignored.
        /// </summary>
        private static void SetLeftMargin(Control control, double left)
        {
            if (control == null)
            {
                return;
            }

            // Thickness cannot change a single side in place, so a new value is built from the old
            // top, right and bottom.
            var margin = control.Margin;
            control.Margin = new Thickness(left, margin.Top, margin.Right, margin.Bottom);
        }

    }
}
