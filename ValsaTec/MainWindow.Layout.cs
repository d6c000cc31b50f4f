/*
 * Builds the main window's whole control tree in code, with no markup, from one large method and a
 * few small factory helpers. BuildLayout creates each control, stores it in the matching field and
 * registers it under that field's name in a single NameScope, so a field and a name lookup always
 * refer to the same instance. The root DockPanel stacks the menu, toolbar, search bar and settings
 * bar at the top and the status bar at the bottom, and the results area fills the rest. The
 * helpers run only inside BuildLayout and share no state except the NameScope passed to them. No
 * event handlers are attached here: controls get only their text, sizes, styles and starting
 * visibility.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using TormeRa.LegacyDocReader;
using System.Text.Json;

using TormeRa.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static TormeRa.LegacyDocReader.LegacyDocConverter;
using Avalonia.Controls.Shapes;

namespace ValsaTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each field is assigned once in BuildLayout and registered with nameof of itself, so the
        /// field name, the control's Name and its key in the NameScope always match.
        /// </summary>
        private DockPanel RootDockPanel;
        private Menu MenuBar;
        private MenuItem MenuTormeRa;
        private MenuItem MenuMacAbout;
        private MenuItem MenuMacCheckForUpdates;
        private MenuItem MenuMacPreferences;
        private MenuItem MenuMacLicense;
        private MenuItem MenuMacQuit;
        private MenuItem MenuFile;
        private MenuItem MenuNewSearch;
        private MenuItem MenuSelectFolder;
        private MenuItem MenuImportTerms;
        private MenuItem MenuAddTerms;
        private MenuItem MenuExportText;
        private MenuItem MenuExportCsv;
        private MenuItem MenuPrint;
        private MenuItem MenuExit;
        private MenuItem MenuEdit;
        private MenuItem MenuCut;
        private MenuItem MenuCopy;
        private MenuItem MenuPaste;
        private MenuItem MenuSelectAll;
        private MenuItem MenuFind;
        private MenuItem MenuView;
        private MenuItem MenuBack;
        private MenuItem MenuForward;
        private MenuItem MenuHome;
        private MenuItem MenuZoomIn;
        private MenuItem MenuZoomOut;
        private MenuItem MenuViewLog;
        private MenuItem MenuTools;
        private MenuItem MenuStopReading;
        private MenuItem MenuReload;
        private MenuItem MenuClearRecent;
        private MenuItem MenuReset;
        private MenuItem MenuOptions;
        private MenuItem MenuGeneralOptions;
        private MenuItem MenuFileTypesOptions;
        private MenuItem MenuExportOptions;
        private MenuItem MenuHelpTop;
        private MenuItem MenuLicense;
        /// <summary>
        /// Unlike the inline separators in the other menus, the three Help-menu separators are kept
        /// in fields and registered by name, so they can be reached after the menu is built.
        /// </summary>
        private Separator MenuHelpLicenseSeparator;
        private MenuItem MenuHelp;
        private MenuItem MenuFaq;
        private MenuItem MenuSupport;
        private Separator MenuHelpUpdateSeparator;
        private MenuItem MenuCheckForUpdates;
        private Separator MenuHelpAboutSeparator;
        private MenuItem MenuAbout;

        private Border ToolbarBar;
        private StackPanel ToolbarPanel;
        private Button BtnBack;
        private Button BtnForward;
        private Button BtnHome;
        private Button BtnStop;
        private Button BtnReloadToolbar;
        private Button BtnOptions;
        private Button BtnFileTypes;
        private Button BtnZoomIn;
        private Button BtnZoomOut;
        private Button BtnImport;
        private Button BtnExport;
        private Button BtnCsvExport;
        private Button BtnPrint;
        private Button BtnLicenseToolbar;
        private Button BtnHelpToolbar;

        private Border SearchBar;
        private TextBox TextBoxSearchText;
        private Button BtnSearch;
        private ComboBox ComboFolders;
        private Button BtnBrowse;
        private Button BtnReload;

        private Border SettingsBar;
        private TextBlock OrderByLabel;
        private ComboBox ComboOrderBy;
        private TextBlock SearchModeLabel;
        private ComboBox ComboSearchMode;
        private CheckBox CheckCaseSensitive;
        private CheckBox CheckMatchWord;
        private CheckBox CheckAnyWords;
        private CheckBox CheckExactPhrase;
        /// <summary>
        /// These settings-bar dividers are thin Rectangles, not Separator controls; their size and
        /// color come from CreateSettingsSeparator.
        /// </summary>
        private Rectangle SettingsSeparator1;
        private CheckBox CheckSearchFileNames;
        private Rectangle SettingsSeparator2;
        private CheckBox CheckIncludeSubfolders;

        private Border StatusBar;
        private TextBlock StatusText;

        private Border MainContentBorder;
        private Grid ResultsGrid;
        /// <summary>
        /// Both content hosts start empty; BuildLayout never assigns their Content.
        /// </summary>
        private ContentControl HtmlContentHost;
        private Border ProgressOverlay;
        private TextBlock ProgressMessage;
        private ProgressBar FileLoadingProgress;
        private TextBlock ProgressText;
        private TextBlock ProgressMessageBottom;
        private GridSplitter ResultsSplitter;
        private Border ContextPanelBorder;
        private Border ContextHeader;
        private TextBlock ContextTitle;
        private ContentControl ContextHtmlContentHost;

        /// <summary>
        /// Builds the whole window in code. Every named control is registered in one NameScope,
        /// which is attached to the window and completed only after all registrations, so lookups
        /// by name see every control. InitializeComponent calls it after loading the window's XAML.
        /// </summary>
        private void BuildLayout()
        {
            // The scope collects every named control and is attached to the window only at the
            // very end, once all registrations are done.
            var nameScope = new NameScope();

            Title = "TormeRa";
            // Fixed starting size in device-independent units; CenterScreen places the window in
            // the middle of the screen when it first opens.
            Width = 1256;
            Height = 699;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The DockPanel's child order decides the layout. Docked children take their strips in
            // the order they are added, and the last child fills what is left, so
            // MainContentBorder must stay the final child added.
            RootDockPanel = Register(nameScope, new DockPanel(), nameof(RootDockPanel));
            Content = RootDockPanel;

            // Menu
            MenuBar = Register(nameScope, new Menu(), nameof(MenuBar));
            // The Dock value is an attached property read by the parent DockPanel, so it can be
            // set before the menu is added.
            DockPanel.SetDock(MenuBar, Dock.Top);

            // This menu is created hidden and nothing in BuildLayout makes it visible. Its update
            // item is also disabled, like the matching item in the Help menu.
            MenuTormeRa = CreateMenuItem(nameScope, nameof(MenuTormeRa), "TormeRa");
            MenuTormeRa.IsVisible = false;
            MenuMacAbout = CreateMenuItem(nameScope, nameof(MenuMacAbout), "About TormeRa...");
            MenuMacCheckForUpdates = CreateMenuItem(nameScope, nameof(MenuMacCheckForUpdates), "Check for Updates...");
            MenuMacCheckForUpdates.IsEnabled = false;
            MenuMacPreferences = CreateMenuItem(nameScope, nameof(MenuMacPreferences), "Settings...");
            MenuMacLicense = CreateMenuItem(nameScope, nameof(MenuMacLicense), "License...");
            MenuMacQuit = CreateMenuItem(nameScope, nameof(MenuMacQuit), "Quit TormeRa");
            // AddItems adds items in argument order, which is the order they appear in the menu.
            // The Separator instances made inline here are neither named nor stored, so they
            // cannot be found later.
            AddItems(MenuTormeRa,
                MenuMacAbout, new Separator(),
                MenuMacCheckForUpdates, new Separator(),
                MenuMacPreferences, new Separator(),
                MenuMacLicense, new Separator(),
                MenuMacQuit);

            // An underscore in a header marks the next letter as the access key; here that is F.
            MenuFile = CreateMenuItem(nameScope, nameof(MenuFile), "_File");
            // CreateMenuItem parses the hot key string with KeyGesture.Parse, so a malformed
            // string would throw while the window is being built.
            MenuNewSearch = CreateMenuItem(nameScope, nameof(MenuNewSearch), "_New Search Terms", "Ctrl+E");
            MenuSelectFolder = CreateMenuItem(nameScope, nameof(MenuSelectFolder), "Select a Folder to Search...", "Ctrl+B");
            MenuImportTerms = CreateMenuItem(nameScope, nameof(MenuImportTerms), "_Import Search Terms...");
            MenuAddTerms = CreateMenuItem(nameScope, nameof(MenuAddTerms), "_Add Search Terms...");
            MenuExportText = CreateMenuItem(nameScope, nameof(MenuExportText), "Export Results to _Text File...");
            MenuExportCsv = CreateMenuItem(nameScope, nameof(MenuExportCsv), "Export Results to _CSV File...");
            MenuPrint = CreateMenuItem(nameScope, nameof(MenuPrint), "_Print...", "Ctrl+P");
            MenuExit = CreateMenuItem(nameScope, nameof(MenuExit), "E_xit");
            AddItems(MenuFile,
                MenuNewSearch, MenuSelectFolder, new Separator(),
                MenuImportTerms, MenuAddTerms, new Separator(),
                MenuExportText, MenuExportCsv, new Separator(),
                MenuPrint, MenuExit);

            MenuEdit = CreateMenuItem(nameScope, nameof(MenuEdit), "_Edit");
            MenuCut = CreateMenuItem(nameScope, nameof(MenuCut), "Cu_t", "Ctrl+X");
            MenuCopy = CreateMenuItem(nameScope, nameof(MenuCopy), "_Copy", "Ctrl+C");
            MenuPaste = CreateMenuItem(nameScope, nameof(MenuPaste), "_Paste", "Ctrl+V");
            MenuSelectAll = CreateMenuItem(nameScope, nameof(MenuSelectAll), "Select _All", "Ctrl+A");
            MenuFind = CreateMenuItem(nameScope, nameof(MenuFind), "_Find", "Ctrl+F");
            AddItems(MenuEdit,
                MenuCut, MenuCopy, MenuPaste, new Separator(),
                MenuSelectAll, new Separator(),
                MenuFind);

            MenuView = CreateMenuItem(nameScope, nameof(MenuView), "_View");
            MenuBack = CreateMenuItem(nameScope, nameof(MenuBack), "_Back");
            MenuForward = CreateMenuItem(nameScope, nameof(MenuForward), "_Forward");
            MenuHome = CreateMenuItem(nameScope, nameof(MenuHome), "_Home", "Alt+B");
            MenuZoomIn = CreateMenuItem(nameScope, nameof(MenuZoomIn), "Zoom _In");
            MenuZoomOut = CreateMenuItem(nameScope, nameof(MenuZoomOut), "Zoom _Out");
            MenuViewLog = CreateMenuItem(nameScope, nameof(MenuViewLog), "TormeRa _Log");
            AddItems(MenuView,
                MenuBack, MenuForward, new Separator(),
                MenuHome, new Separator(),
                MenuZoomIn, MenuZoomOut, new Separator(),
                MenuViewLog);

            MenuTools = CreateMenuItem(nameScope, nameof(MenuTools), "_Tools");
            MenuStopReading = CreateMenuItem(nameScope, nameof(MenuStopReading), "_Stop Reading Files");
            MenuReload = CreateMenuItem(nameScope, nameof(MenuReload), "_Reload Files from Current Folder", "Ctrl+R");
            MenuClearRecent = CreateMenuItem(nameScope, nameof(MenuClearRecent), "Clear Recent Folders List...");
            MenuReset = CreateMenuItem(nameScope, nameof(MenuReset), "Reset Application Settings...");
            AddItems(MenuTools,
                MenuStopReading, MenuReload, new Separator(),
                MenuClearRecent, new Separator(),
                MenuReset);

            MenuOptions = CreateMenuItem(nameScope, nameof(MenuOptions), "_Options");
            MenuGeneralOptions = CreateMenuItem(nameScope, nameof(MenuGeneralOptions), "_General...");
            MenuFileTypesOptions = CreateMenuItem(nameScope, nameof(MenuFileTypesOptions), "_File Types...");
            MenuExportOptions = CreateMenuItem(nameScope, nameof(MenuExportOptions), "_Export...");
            AddItems(MenuOptions, MenuGeneralOptions, MenuFileTypesOptions, MenuExportOptions);

            MenuHelpTop = CreateMenuItem(nameScope, nameof(MenuHelpTop), "_Help");
            MenuLicense = CreateMenuItem(nameScope, nameof(MenuLicense), "_License...");
            // This separator and the next two are made through Register rather than inline, so
            // each can be looked up by name.
            MenuHelpLicenseSeparator = Register(nameScope, new Separator(), nameof(MenuHelpLicenseSeparator));
            MenuHelp = CreateMenuItem(nameScope, nameof(MenuHelp), "TormeRa _Help", "F1");
            MenuFaq = CreateMenuItem(nameScope, nameof(MenuFaq), "_FAQ...");
            MenuSupport = CreateMenuItem(nameScope, nameof(MenuSupport), "TormeRa _Support...");
            MenuHelpUpdateSeparator = Register(nameScope, new Separator(), nameof(MenuHelpUpdateSeparator));
            MenuCheckForUpdates = CreateMenuItem(nameScope, nameof(MenuCheckForUpdates), "Check for _updates...");
            // Both update items are created disabled; nothing in this file enables them.
            MenuCheckForUpdates.IsEnabled = false;
            MenuHelpAboutSeparator = Register(nameScope, new Separator(), nameof(MenuHelpAboutSeparator));
            MenuAbout = CreateMenuItem(nameScope, nameof(MenuAbout), "_About TormeRa...");
            AddItems(MenuHelpTop,
                MenuLicense, MenuHelpLicenseSeparator,
                MenuHelp, MenuFaq, MenuSupport, MenuHelpUpdateSeparator,
                MenuCheckForUpdates, MenuHelpAboutSeparator,
                MenuAbout);

            // Top-level order on the menu bar. The hidden first item takes no space, so the File
            // menu shows first.
            AddItems(MenuBar, MenuTormeRa, MenuFile, MenuEdit, MenuView, MenuTools, MenuOptions, MenuHelpTop);
            RootDockPanel.Children.Add(MenuBar);

            // Toolbar
            ToolbarBar = Register(nameScope, new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFF7F7F7),
                Height = 40
            }, nameof(ToolbarBar));
            // The toolbar strip is 40 units tall and holds 30-unit buttons.
            DockPanel.SetDock(ToolbarBar, Dock.Top);

            // Spacing puts 6 units between neighboring buttons and separators.
            ToolbarPanel = Register(nameScope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            }, nameof(ToolbarPanel));

            // Styles added to ToolbarPanel apply only to its descendants. The base style gives
            // every button with the toolbar class a 30 by 30 size, no padding and centered
            // content. Its background and border use a zero-alpha ARGB value, so they are
            // transparent until the hover and pressed styles below take over.
            ToolbarPanel.Styles.Add(new Style(x => x.OfType<Button>().Class("toolbar"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 30d),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.UseLayoutRoundingProperty, true),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });
            // The class names that start with a colon are pseudo-classes: pointerover while the
            // pointer is over the button, pressed while it is held down.
            ToolbarPanel.Styles.Add(new Style(x => x.OfType<Button>().Class("toolbar").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE9E9E9)) }
            });
            ToolbarPanel.Styles.Add(new Style(x => x.OfType<Button>().Class("toolbar").Class(":pressed"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFDCDCDC)) }
            });
            // These two variants match only buttons that also carry the dark class, which
            // BuildLayout never adds. They are declared after the plain hover and pressed styles,
            // so they win when both match.
            ToolbarPanel.Styles.Add(new Style(x => x.OfType<Button>().Class("toolbar").Class("dark").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A2D38)) }
            });
            ToolbarPanel.Styles.Add(new Style(x => x.OfType<Button>().Class("toolbar").Class("dark").Class(":pressed"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF323542)) }
            });
            // Sets the default icon size to 24 by 24 with uniform scaling. CreateToolbarButton
            // sets local values when it gets an iconSize, and local values outrank style setters.
            // So BtnExport shows a 22-unit icon, BtnLicenseToolbar 20, and all other buttons 24.
            ToolbarPanel.Styles.Add(new Style(x => x.OfType<Button>().Class("toolbar").Descendant().OfType<Image>())
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 24d),
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(Image.StretchProperty, Stretch.Uniform)
                }
            });
            // The separator style sets width and margin but no height. The rectangle therefore
            // stretches to the panel's height: 40 minus 6 above and 6 below gives 28.
            ToolbarPanel.Styles.Add(new Style(x => x.OfType<Rectangle>().Class("toolbar-sep"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 1d),
                    new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFD1D1D1)),
                    new Setter(Layoutable.MarginProperty, new Thickness(6))
                }
            });

            // Turning off hit testing stops pointer input, and 0.55 opacity dims the button.
            // IsEnabled stays true, so the button's own disabled state is not used.
            BtnBack = CreateToolbarButton(nameScope, nameof(BtnBack), "Back", "back.png");
            BtnBack.IsHitTestVisible = false;
            BtnBack.Opacity = 0.55;
            BtnForward = CreateToolbarButton(nameScope, nameof(BtnForward), "Forward", "forward.png");
            BtnForward.IsHitTestVisible = false;
            BtnForward.Opacity = 0.55;
            BtnHome = CreateToolbarButton(nameScope, nameof(BtnHome), "Home", "home.png");
            // Each icon name is resolved against the asset folder inside CreateToolbarButton.
            BtnStop = CreateToolbarButton(nameScope, nameof(BtnStop), "Stop", "stop.png");
            BtnReloadToolbar = CreateToolbarButton(nameScope, nameof(BtnReloadToolbar), "Reload", "reload.png");
            BtnOptions = CreateToolbarButton(nameScope, nameof(BtnOptions), "Settings", "preferences.png");
            BtnFileTypes = CreateToolbarButton(nameScope, nameof(BtnFileTypes), "File type settings", "file-types.png");
            BtnZoomIn = CreateToolbarButton(nameScope, nameof(BtnZoomIn), "Zoom in", "zoom-in.png");
            BtnZoomOut = CreateToolbarButton(nameScope, nameof(BtnZoomOut), "Zoom out", "zoom-out.png");
            BtnImport = CreateToolbarButton(nameScope, nameof(BtnImport), "Import Search Terms", "import.png");
            BtnExport = CreateToolbarButton(nameScope, nameof(BtnExport), "Export Results to Text File", "export.png", 22);
            BtnCsvExport = CreateToolbarButton(nameScope, nameof(BtnCsvExport), "Export Results to CSV File", "csv-export.png");
            BtnPrint = CreateToolbarButton(nameScope, nameof(BtnPrint), "Print", "print.png");
            BtnLicenseToolbar = CreateToolbarButton(nameScope, nameof(BtnLicenseToolbar), "License", "license.png", 20);
            BtnHelpToolbar = CreateToolbarButton(nameScope, nameof(BtnHelpToolbar), "Help", "help.png");

            // The order of Children is the left-to-right order. The four separators split the
            // buttons into five groups: navigation, settings, zoom, import and export, and print,
            // license and help.
            ToolbarPanel.Children.Add(BtnBack);
            ToolbarPanel.Children.Add(BtnForward);
            ToolbarPanel.Children.Add(BtnHome);
            ToolbarPanel.Children.Add(BtnStop);
            ToolbarPanel.Children.Add(BtnReloadToolbar);
            ToolbarPanel.Children.Add(CreateToolbarSeparator());
            ToolbarPanel.Children.Add(BtnOptions);
            ToolbarPanel.Children.Add(BtnFileTypes);
            ToolbarPanel.Children.Add(CreateToolbarSeparator());
            ToolbarPanel.Children.Add(BtnZoomIn);
            ToolbarPanel.Children.Add(BtnZoomOut);
            ToolbarPanel.Children.Add(CreateToolbarSeparator());
            ToolbarPanel.Children.Add(BtnImport);
            ToolbarPanel.Children.Add(BtnExport);
            ToolbarPanel.Children.Add(BtnCsvExport);
            ToolbarPanel.Children.Add(CreateToolbarSeparator());
            ToolbarPanel.Children.Add(BtnPrint);
            ToolbarPanel.Children.Add(BtnLicenseToolbar);
            ToolbarPanel.Children.Add(BtnHelpToolbar);

            // The panel becomes the Border's only child. The Border is then docked below the menu,
            // because it is added after it.
            ToolbarBar.Child = ToolbarPanel;
            RootDockPanel.Children.Add(ToolbarBar);

            // Search bar
            SearchBar = Register(nameScope, new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFFAFAFA),
                Height = 63
            }, nameof(SearchBar));
            // The bar is 63 units tall, and the inner grid's margin of 10 leaves 43 for the
            // 30-unit controls.
            DockPanel.SetDock(SearchBar, Dock.Top);

            // Column trace: 0 holds the 350-wide text box, 1 the Search button, 2 stays empty as a
            // 20-unit gap, 3 holds the 350-wide folder combo, and 4 and 5 size to the Choose and
            // Reload buttons.
            var searchGrid = new Grid
            {
                Margin = new Thickness(10),
                ColumnDefinitions = new ColumnDefinitions("350,100,20,350,Auto,Auto")
            };

            // The text starts as an empty string rather than null, so the watermark shows.
            TextBoxSearchText = Register(nameScope, new TextBox
            {
                Height = 30,
                VerticalContentAlignment = VerticalAlignment.Center,
                Watermark = "Enter search terms...",
                Text = ""
            }, nameof(TextBoxSearchText));
            Grid.SetColumn(TextBoxSearchText, 0);
            searchGrid.Children.Add(TextBoxSearchText);

            // IsDefault lets the Enter key activate this button. Its 10-unit left margin sits
            // inside the 100-unit column, so the button itself gets at most 90.
            BtnSearch = Register(nameScope, new Button
            {
                Content = "Search",
                IsDefault = true,
                Height = 30,
                Margin = new Thickness(10, 0, 0, 0)
            }, nameof(BtnSearch));
            Grid.SetColumn(BtnSearch, 1);
            searchGrid.Children.Add(BtnSearch);

            // The fixed width equals the 350-unit column it sits in.
            ComboFolders = Register(nameScope, new ComboBox
            {
                Height = 30,
                Width = 350,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                PlaceholderText = "Choose folder..."
            }, nameof(ComboFolders));
            Grid.SetColumn(ComboFolders, 3);
            searchGrid.Children.Add(ComboFolders);

            // Because column 4 is Auto, it grows to fit the button. With MinWidth 112 and a
            // 15-unit left margin, that is at least 127 units.
            BtnBrowse = Register(nameScope, new Button
            {
                Content = "Choose...",
                Height = 30,
                MinWidth = 112,
                Margin = new Thickness(15, 0, 0, 0)
            }, nameof(BtnBrowse));
            Grid.SetColumn(BtnBrowse, 4);
            searchGrid.Children.Add(BtnBrowse);

            // Column 5 is also Auto: at least 100 plus the 8-unit margin, so 108 units.
            BtnReload = Register(nameScope, new Button
            {
                Content = "Reload",
                Height = 30,
                MinWidth = 100,
                Margin = new Thickness(8, 0, 0, 0)
            }, nameof(BtnReload));
            Grid.SetColumn(BtnReload, 5);
            searchGrid.Children.Add(BtnReload);

            SearchBar.Child = searchGrid;
            RootDockPanel.Children.Add(SearchBar);

            // Settings bar
            SettingsBar = Register(nameScope, new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFF7F7F7),
                Height = 46
            }, nameof(SettingsBar));
            // This bar is docked right under the search bar, because it is added next.
            DockPanel.SetDock(SettingsBar, Dock.Top);

            // Thirteen columns: the first twelve are Auto and hold the controls in columns 0 to
            // 11. The last, star-sized column takes the leftover width, so the controls pack to
            // the left. An Auto column whose only child is hidden shrinks to zero width.
            var settingsGrid = new Grid
            {
                Margin = new Thickness(10),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,*")
            };

            OrderByLabel = Register(nameScope, new TextBlock
            {
                Text = "Order by:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            }, nameof(OrderByLabel));
            Grid.SetColumn(OrderByLabel, 0);
            settingsGrid.Children.Add(OrderByLabel);

            // Item positions are 0 Relevance, 1 Date and 2 File name. Index 0 is selected at
            // start.
            ComboOrderBy = Register(nameScope, new ComboBox { Width = 134 }, nameof(ComboOrderBy));
            Grid.SetColumn(ComboOrderBy, 1);
            ComboOrderBy.Items.Add(new ComboBoxItem { Content = "Relevance" });
            ComboOrderBy.Items.Add(new ComboBoxItem { Content = "Date" });
            ComboOrderBy.Items.Add(new ComboBoxItem { Content = "File name" });
            ComboOrderBy.SelectedIndex = 0;
            settingsGrid.Children.Add(ComboOrderBy);

            // Hidden from the start, so Auto column 2 takes no width.
            SearchModeLabel = Register(nameScope, new TextBlock
            {
                Text = "Search mode:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 8, 0),
                IsVisible = false
            }, nameof(SearchModeLabel));
            Grid.SetColumn(SearchModeLabel, 2);
            settingsGrid.Children.Add(SearchModeLabel);

            // Also hidden, so column 3 collapses too. It has two items and selects index 0.
            ComboSearchMode = Register(nameScope, new ComboBox
            {
                Width = 140,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsVisible = false
            }, nameof(ComboSearchMode));
            Grid.SetColumn(ComboSearchMode, 3);
            ComboSearchMode.Items.Add(new ComboBoxItem { Content = "TormeRa" });
            ComboSearchMode.Items.Add(new ComboBoxItem { Content = "Spotlight" });
            ComboSearchMode.SelectedIndex = 0;
            settingsGrid.Children.Add(ComboSearchMode);

            // The option checkboxes fill columns 4 to 7. CreateOptionCheckBox sets the column, but
            // the caller must still add the box to the grid.
            CheckCaseSensitive = CreateOptionCheckBox(nameScope, nameof(CheckCaseSensitive), "Case sensitive", 4);
            settingsGrid.Children.Add(CheckCaseSensitive);
            CheckMatchWord = CreateOptionCheckBox(nameScope, nameof(CheckMatchWord), "Match word", 5);
            settingsGrid.Children.Add(CheckMatchWord);
            CheckAnyWords = CreateOptionCheckBox(nameScope, nameof(CheckAnyWords), "Any of words", 6);
            settingsGrid.Children.Add(CheckAnyWords);
            CheckExactPhrase = CreateOptionCheckBox(nameScope, nameof(CheckExactPhrase), "Exact phrase", 7);
            settingsGrid.Children.Add(CheckExactPhrase);

            // The dividers in columns 8 and 10 set the file-name option apart from its neighbors.
            SettingsSeparator1 = CreateSettingsSeparator(nameScope, nameof(SettingsSeparator1), 8);
            settingsGrid.Children.Add(SettingsSeparator1);

            CheckSearchFileNames = CreateOptionCheckBox(nameScope, nameof(CheckSearchFileNames), "Search in file names", 9);
            settingsGrid.Children.Add(CheckSearchFileNames);

            SettingsSeparator2 = CreateSettingsSeparator(nameScope, nameof(SettingsSeparator2), 10);
            settingsGrid.Children.Add(SettingsSeparator2);

            CheckIncludeSubfolders = CreateOptionCheckBox(nameScope, nameof(CheckIncludeSubfolders), "Include subfolders", 11);
            settingsGrid.Children.Add(CheckIncludeSubfolders);

            SettingsBar.Child = settingsGrid;
            RootDockPanel.Children.Add(SettingsBar);

            // Status bar
            StatusBar = Register(nameScope, new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFF7F7F7),
                Height = 22
            }, nameof(StatusBar));
            // The status bar is added before the main content, so it keeps its 22-unit strip at
            // the bottom and the content fills only the space above it.
            DockPanel.SetDock(StatusBar, Dock.Bottom);

            StatusText = Register(nameScope, new TextBlock
            {
                Margin = new Thickness(5, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, nameof(StatusText));
            // StatusText starts with no text.
            StatusBar.Child = StatusText;
            RootDockPanel.Children.Add(StatusBar);

            // Main content
            MainContentBorder = Register(nameScope, new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFFCCCCCC),
                BorderThickness = new Thickness(1)
            }, nameof(MainContentBorder));

            // Three columns: a fixed 6-unit column for the splitter between two star columns that
            // share the rest equally. For example, 1006 units of width gives each pane 500.
            ResultsGrid = Register(nameScope, new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,6,*")
            }, nameof(ResultsGrid));

            // An unnamed single-cell grid. Both children share the same cell, and the one added
            // later is drawn on top.
            var resultsPane = new Grid();
            Grid.SetColumn(resultsPane, 0);

            HtmlContentHost = Register(nameScope, new ContentControl
            {
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF)
            }, nameof(HtmlContentHost));
            resultsPane.Children.Add(HtmlContentHost);

            // The overlay starts hidden and sits at the top left. It sets no background of its
            // own.
            ProgressOverlay = Register(nameScope, new Border
            {
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0)
            }, nameof(ProgressOverlay));

            // This style applies to every TextBlock inside the progress panel and to no others.
            var progressPanel = new StackPanel { Margin = new Thickness(30, 20, 30, 20) };
            progressPanel.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.FontFamilyProperty, new FontFamily("Arial")) }
            });

            // The message wraps at 600 units and sits 15 units above the progress row.
            ProgressMessage = Register(nameScope, new TextBlock
            {
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 600,
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Left
            }, nameof(ProgressMessage));
            progressPanel.Children.Add(ProgressMessage);

            var progressRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // The 0 to 100 range is on the same scale as the percent label next to it, which
            // starts at 0%.
            FileLoadingProgress = Register(nameScope, new ProgressBar
            {
                Height = 12,
                Width = 350,
                Minimum = 0,
                Maximum = 100,
                Background = new ImmutableSolidColorBrush(0xFFE1E7E5),
                Foreground = new ImmutableSolidColorBrush(0xFF2C7A5C)
            }, nameof(FileLoadingProgress));
            progressRow.Children.Add(FileLoadingProgress);

            ProgressText = Register(nameScope, new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFF2C7A5C),
                Margin = new Thickness(8, 0, 0, 0),
                Text = "0%"
            }, nameof(ProgressText));
            progressRow.Children.Add(ProgressText);

            progressPanel.Children.Add(progressRow);

            // Starts hidden, with its text already set.
            ProgressMessageBottom = Register(nameScope, new TextBlock
            {
                IsVisible = false,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 600,
                Margin = new Thickness(0, 20, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = "Ready."
            }, nameof(ProgressMessageBottom));
            progressPanel.Children.Add(ProgressMessageBottom);

            ProgressOverlay.Child = progressPanel;
            // Added after HtmlContentHost, so when shown the overlay is drawn over the results
            // host in the same cell.
            resultsPane.Children.Add(ProgressOverlay);
            ResultsGrid.Children.Add(resultsPane);

            // The splitter sits in the 6-unit middle column. Dragging it moves the boundary
            // between the two star columns.
            ResultsSplitter = Register(nameScope, new GridSplitter
            {
                Width = 6,
                Background = new ImmutableSolidColorBrush(0xFFE5E5EA),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            }, nameof(ResultsSplitter));
            Grid.SetColumn(ResultsSplitter, 1);
            ResultsGrid.Children.Add(ResultsSplitter);

            // Only the left edge has a border, which draws a divider line next to the splitter.
            ContextPanelBorder = Register(nameScope, new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFFDADADF),
                BorderThickness = new Thickness(1, 0, 0, 0)
            }, nameof(ContextPanelBorder));
            Grid.SetColumn(ContextPanelBorder, 2);

            // In this inner DockPanel the header is docked at the top and the content host, added
            // last, fills the rest. While the header is hidden, the host takes the full height.
            var contextDock = new DockPanel();

            ContextHeader = Register(nameScope, new Border
            {
                Height = 38,
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFFDADADF),
                BorderThickness = new Thickness(0, 0, 0, 1),
                IsVisible = false
            }, nameof(ContextHeader));
            DockPanel.SetDock(ContextHeader, Dock.Top);

            // Long titles are cut with an ellipsis instead of wrapping, so the header stays at 38
            // units.
            ContextTitle = Register(nameScope, new TextBlock
            {
                Text = "",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            }, nameof(ContextTitle));
            ContextHeader.Child = ContextTitle;
            contextDock.Children.Add(ContextHeader);

            ContextHtmlContentHost = Register(nameScope, new ContentControl
            {
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF)
            }, nameof(ContextHtmlContentHost));
            contextDock.Children.Add(ContextHtmlContentHost);

            ContextPanelBorder.Child = contextDock;
            ResultsGrid.Children.Add(ContextPanelBorder);

            MainContentBorder.Child = ResultsGrid;
            RootDockPanel.Children.Add(MainContentBorder);

            // The scope is attached to the window, then marked complete. A completed scope takes
            // no more registrations, so every Register call must happen before this point.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Sets the control's Name and registers it under the same string, then returns it, so
        /// creation, naming and field assignment fit into one expression. The scope rejects a
        /// different element under a name it already holds, so each name must be unique.
        /// </summary>
        private static T Register<T>(NameScope nameScope, T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// The header may contain an underscore access key. Only a non-null hotKey is parsed;
        /// without one, the item gets no HotKey.
        /// </summary>
        private static MenuItem CreateMenuItem(NameScope nameScope, string name, string header, string? hotKey = null)
        {
            var item = new MenuItem { Header = header };
            if (hotKey != null)
                item.HotKey = KeyGesture.Parse(hotKey);
            return Register(nameScope, item, name);
        }

        /// <summary>
        /// The params object array accepts MenuItems and Separators mixed in one call, and adds
        /// them in argument order.
        /// </summary>
        private static void AddItems(ItemsControl parent, params object[] items)
        {
            foreach (var item in items)
                parent.Items.Add(item);
        }

        /// <summary>
        /// Builds a button with the toolbar class so the panel styles apply to it. It registers the
        /// button, attaches the tooltip text and loads the icon from the application's assets as
        /// the button's only content.
        /// </summary>
        private static Button CreateToolbarButton(NameScope nameScope, string name, string toolTip, string iconFile, double? iconSize = null)
        {
            var button = new Button();
            button.Classes.Add("toolbar");
            Register(nameScope, button, name);
            ToolTip.SetTip(button, toolTip);

            // The asset path is the fixed asset folder plus iconFile. The Bitmap is built from the
            // stream before the method returns, and the using declaration disposes the stream at
            // that point.
            using var iconStream = AssetLoader.Open(new Uri("avares://TormeRa/Assets/SFSymbols/" + iconFile));
            var image = new Image
            {
                Source = new Bitmap(iconStream)
            };
            // When iconSize is given, it is set as a local value, which overrides the 24-unit size
            // from the toolbar style.
            if (iconSize.HasValue)
            {
                image.Width = iconSize.Value;
                image.Height = iconSize.Value;
            }
            button.Content = image;
            return button;
        }

        /// <summary>
        /// Toolbar separators are neither named nor registered. All of their look comes from the
        /// toolbar-sep style on ToolbarPanel.
        /// </summary>
        private static Rectangle CreateToolbarSeparator()
        {
            var separator = new Rectangle();
            separator.Classes.Add("toolbar-sep");
            return separator;
        }

        /// <summary>
        /// The 12-unit left margin spaces the boxes apart. No style for the preferences-check class
        /// is defined in this file. The column is set here, but adding the box to the grid is left
        /// to the caller.
        /// </summary>
        private static CheckBox CreateOptionCheckBox(NameScope nameScope, string name, string content, int column)
        {
            var checkBox = new CheckBox
            {
                Content = content,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            checkBox.Classes.Add("preferences-check");
            Register(nameScope, checkBox, name);
            Grid.SetColumn(checkBox, column);
            return checkBox;
        }

        private static Rectangle CreateSettingsSeparator(NameScope nameScope, string name, int column)
        {
            // A 1-unit-wide rectangle with 12 units of horizontal margin and 5 of vertical margin.
            // With no height set, it stretches to its grid row.
            var separator = Register(nameScope, new Rectangle
            {
                Width = 1,
                Fill = new ImmutableSolidColorBrush(0xFFD9D9DE),
                Margin = new Thickness(12, 5, 12, 5)
            }, name);
            Grid.SetColumn(separator, column);
            return separator;
        }
    }
}
