/*
 * Declares the per-window state of the main search window as one part of a partial class, and none
 * of its methods appear here. The fields hold references to the search bar, option checkboxes,
 * results grid, two HTML panels, toolbar buttons, menus, a platform native menu and a progress
 * overlay. Alongside them sit service objects for folder caching, licensing and settings,
 * cancellation state, and boolean flags whose initial values fix the window's starting state:
 * nothing loading, no folder chosen, no search words.
 */
using System.Text.Encodings.Web;
using System;
using System.Threading;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TormeRa.Core;
using TormeRa.LegacyDocReader;
using TormeRa.Cache;
using TormeRa.Licensing;

namespace ValsaTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Search entry and search-option controls: the terms box, the action buttons, the folder,
        /// ordering and mode combo boxes, and the checkboxes for case, whole-word, any-word,
        /// exact-phrase, file-name and subfolder matching.
        /// </summary>
        private TextBox _textSearchTerms;
        private Button _btnSearch;
        private Button _btnBrowse;
        private Button _btnReload;
        private ComboBox _comboFolders;
        private ComboBox _comboOrderBy;
        private ComboBox _comboSearchMode;
        private CheckBox _checkCaseSensitive;
        private CheckBox _checkMatchWord;
        private CheckBox _checkAnyWords;
        private CheckBox _checkExactPhrase;
        private CheckBox _checkSearchFileNames;
        private CheckBox _checkIncludeSubfolders;
        private TextBlock _orderByLabel;
        private TextBlock _searchModeLabel;
        /// <summary>
        /// The result display is split between a main HTML panel and a context panel, each typed as
        /// the ITormeRaHtmlPanel interface and paired with its own ContentControl host field.
        /// </summary>
        private Grid _resultsGrid;
        private ContentControl _htmlContentHost;
        private ITormeRaHtmlPanel _htmlContent;
        private Border _contextHeader;
        private ContentControl _contextHtmlContentHost;
        private ITormeRaHtmlPanel _contextHtmlContent;
        private TextBlock _contextTitle;
        private TextBlock _statusText;
        private DockPanel _rootDockPanel;
        private Border _toolbarBar;
        private Border _searchBar;
        private Border _settingsBar;
        private Border _statusBar;
        private Border _mainContentBorder;
        private Border _contextPanelBorder;
        private GridSplitter _resultsSplitter;
        /// <summary>
        /// Settings-bar separator shapes, written with the fully qualified Avalonia.Controls.Shapes
        /// type name.
        /// </summary>
        private Avalonia.Controls.Shapes.Rectangle _settingsSeparator1;
        private Avalonia.Controls.Shapes.Rectangle _settingsSeparator2;
        private Menu _menuBar;
        private StackPanel _toolbarPanel;
        private Button _btnBack;
        private Button _btnForward;
        private Button _btnHome;
        private Button _btnStop;
        private Button _btnReloadToolbar;
        private Button _btnOptions;
        private Button _btnFileTypes;
        private Button _btnZoomIn;
        private Button _btnZoomOut;
        private Button _btnImport;
        private Button _btnExport;
        private Button _btnCsvExport;
        private Button _btnPrint;
        private Button _btnLicenseToolbar;
        private Button _btnHelpToolbar;
        /// <summary>
        /// Menu items for the in-window Menu; the _menuMac items form their own group apart from
        /// the File, Edit, View, Tools, Options and Help entries.
        /// </summary>
        private MenuItem _menuNewSearch;
        private MenuItem _menuTormeRa;
        private MenuItem _menuMacAbout;
        private MenuItem _menuMacCheckForUpdates;
        private MenuItem _menuMacPreferences;
        private MenuItem _menuMacLicense;
        private MenuItem _menuMacQuit;
        private MenuItem _menuFile;
        private MenuItem _menuEdit;
        private MenuItem _menuView;
        private MenuItem _menuTools;
        private MenuItem _menuOptions;
        private MenuItem _menuHelpTop;
        private MenuItem _menuSelectFolder;
        private MenuItem _menuImportTerms;
        private MenuItem _menuAddTerms;
        private MenuItem _menuExportText;
        private MenuItem _menuExportCsv;
        private MenuItem _menuPrint;
        private MenuItem _menuExit;
        private MenuItem _menuCut;
        private MenuItem _menuCopy;
        private MenuItem _menuPaste;
        private MenuItem _menuSelectAll;
        private MenuItem _menuFind;
        private MenuItem _menuBack;
        private MenuItem _menuForward;
        private MenuItem _menuHome;
        private MenuItem _menuZoomIn;
        private MenuItem _menuZoomOut;
        private MenuItem _menuViewLog;
        private MenuItem _menuStopReading;
        private MenuItem _menuReload;
        private MenuItem _menuClearRecent;
        private MenuItem _menuReset;
        private MenuItem _menuGeneralOptions;
        private MenuItem _menuFileTypesOptions;
        private MenuItem _menuExportOptions;
        private MenuItem _menuLicense;
        private MenuItem _menuHelp;
        private MenuItem _menuFaq;
        private MenuItem _menuSupport;
        private MenuItem _menuAbout;
        private MenuItem _menuCheckForUpdates;
        private Separator _menuHelpLicenseSeparator;
        private Separator _menuHelpUpdateSeparator;
        private Separator _menuHelpAboutSeparator;
        /// <summary>
        /// Items on the platform NativeMenu, kept apart from the in-window Menu above, with a flag
        /// recording whether that native menu has been installed.
        /// </summary>
        private NativeMenuItem _nativeBackMenuItem;
        private NativeMenuItem _nativeForwardMenuItem;
        private NativeMenu _nativeWindowMenu;
        private bool _nativeMenuInstalled;
        /// <summary>
        /// Progress overlay controls: a message, a progress bar and two text lines.
        /// </summary>
        private Border _progressOverlay;
        private TextBlock _progressMessage;
        private ProgressBar _fileLoadingProgress;
        private TextBlock _progressText;
        private TextBlock _progressReady;
        private bool _isSearching;

        /// <summary>
        /// A new CancellationTokenSource exists from construction, but the token field beside it
        /// starts as default(CancellationToken), which can never be cancelled until it is assigned
        /// from a source.
        /// </summary>
        private System.Threading.CancellationTokenSource ctSource = new System.Threading.CancellationTokenSource();
        private System.Threading.CancellationToken cancellationToken;
        private HtmlLibrary htmlLibrary;
        private TormeRa.Cache.FolderCacheService _folderCacheService;
        private TormeRa.Licensing.ILicenseStorage _licenseStorage;
        private TormeRa.Licensing.LicenseService _licenseService;
        private AvaloniaSettingsService _settingsService;
        private bool _updatingFolderSelection;
        private bool _applyingSettingsToControls;
        private bool _helpPageLoadedInContext;
        private bool _restartInProgress;
        private bool _updateCheckInProgress;
        /// <summary>
        /// A compile-time constant, so any change to it takes effect only on rebuild.
        /// </summary>
        private const int SpotlightPdfPreviewPageLimit = 10;
        private bool _spotlightAreImportedKeywords;
        private bool _spotlightSearchAnyWords;
        private Help helpLibrary;
        private bool _currentContextIsDocumentText;
        private bool _currentContextIsHelp;
        /// <summary>
        /// These two appearance names are the only Appearance constants declared here.
        /// </summary>
        private const string AppearanceLight = "Light";
        private const string AppearanceDark = "Dark";
        /// <summary>
        /// Protected, so derived windows can read or replace them; the HTML header and footer start
        /// empty and the progress values start at zero.
        /// </summary>
        protected string htmlHeader = string.Empty;
        protected string htmlFooter = string.Empty;
        protected int progressWidth = 0;
        protected int progressPercent = 0;

        // Track loading state
        private bool loadingFilesInProgress = false;
        /// <summary>
        /// wordsArray starts as an empty array rather than null, so reading its Length or looping
        /// over it is valid before any terms are set.
        /// </summary>
        private bool folderIsChosen = false;
        public string[] wordsArray = new string[0];
        /// <summary>
        /// Public and mutable; the starting value comes from the TormeRa.Argument.Filenosearch
        /// field.
        /// </summary>
        public int appLicense = TormeRa.Argument.Filenosearch;
        public string logFile = "";
        /// <summary>
        /// A fixed identifier string held as a constant so that every use shares one spelling.
        /// </summary>
        private const string SelectedContextFragmentId = "selected-context-fragment";

        // Native security-scoped access for the selected folder (to avoid repeated OS permission prompts)
        private Avalonia.Platform.Storage.IStorageBookmarkFolder? _activeSecurityScopedFolder;
        /// <summary>
        /// Both security-scoped fields are nullable and start as null; the second is typed
        /// IDisposable, so ending the access it represents goes through its Dispose call.
        /// </summary>
        private IDisposable? _activeNativeSecurityScopedAccess;
    }
}
