/*
 * Sets up the Avalonia application: it loads the XAML, applies a theme that depends on the
 * platform, and builds the native application menu. Each menu click goes through a duplicate check
 * and then reaches the main window on the UI thread. Menu headers come from MainWindow.L lookups.
 * On macOS each item is recorded so UpdateNativeApplicationMenuLanguage can re-translate it later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Devolutions.AvaloniaTheme.MacOS;
using Semi.Avalonia;
using TormeRa;
using System;
using System.Collections.Generic;

namespace ValsaTec;

public partial class App : Application
{
    /// <summary>
    /// Filled only on macOS by NativeItem. It pairs each menu item with its lookup key so headers
    /// can be refreshed when the language changes.
    /// </summary>
    private readonly List<(NativeMenuItem Item, string Key)> _nativeApplicationMenuHeaders = new();

    public static List<FileData> dicFiles = new List<FileData>();
    public static Dictionary<string, List<string>> searchResult = new Dictionary<string, List<string>>();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Must follow the XAML load, because RemoveMacTheme searches the Styles collection that
        // the load fills.
        ApplyPlatformTheme();
        Name = "TormeRa";
        NativeMenu.SetMenu(this, BuildNativeApplicationMenu());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ApplyPlatformTheme()
    {
        if (System.OperatingSystem.IsLinux())
        {
            RemoveMacTheme();
            // Inserting at index 0 makes Semi the base layer, so the styles after it, including
            // the Linux overrides, take precedence.
            Styles.Insert(0, new SemiTheme());
            // Added last so the Linux overrides win over Semi. The Source is absolute, so the
            // App.axaml base URI only matters for relative paths.
            Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://TormeRa/App.axaml"))
            {
                Source = new Uri("avares://TormeRa/Styles/LinuxOverrides.axaml")
            });
            return;
        }

        RequestedThemeVariant = ThemeVariant.Light;
    }

    private void RemoveMacTheme()
    {
        // Walks backwards so RemoveAt does not shift entries that have not been checked yet. Every
        // DevolutionsMacOsTheme instance is removed, not just the first.
        for (var i = Styles.Count - 1; i >= 0; i--)
        {
            if (Styles[i] is DevolutionsMacOsTheme)
            {
                Styles.RemoveAt(i);
            }
        }
    }

    private void AppAbout_OnClick(object? sender, EventArgs args)
    {
        InvokeMainWindow(window => window.ShowAboutFromNativeMenu());
    }

    private void AppPreferences_OnClick(object? sender, EventArgs args)
    {
        InvokeMainWindow(window => window.ShowPreferencesFromNativeMenu());
    }

    private void AppLicense_OnClick(object? sender, EventArgs args)
    {
        InvokeMainWindow(window => window.ShowLicenseFromNativeMenu());
    }

    private void AppCheckForUpdates_OnClick(object? sender, EventArgs args)
    {
        InvokeMainWindow(window => window.CheckForUpdatesFromNativeMenu());
    }

    private void AppQuit_OnClick(object? sender, EventArgs args)
    {
        InvokeMainWindow(window => window.QuitFromNativeMenu());
    }

    private void InvokeMainWindow(Action<MainWindow> action)
    {
        // Does nothing if the lifetime is not a classic desktop one or no MainWindow is set yet.
        // In either case the click is silently dropped.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime
            {
                MainWindow: MainWindow window
            })
        {
            // On the UI thread the action runs at once. Otherwise it is posted, so the caller
            // returns before the action runs.
            if (Dispatcher.UIThread.CheckAccess())
            {
                action(window);
            }
            else
            {
                Dispatcher.UIThread.Post(() => action(window));
            }
        }
    }

    internal void UpdateNativeApplicationMenuLanguage()
    {
        foreach (var (item, key) in _nativeApplicationMenuHeaders)
        {
            item.Header = CleanMenuHeader(MainWindow.L(key));
        }
    }

    private NativeMenu BuildNativeApplicationMenu()
    {
        var menu = new NativeMenu();
        menu.Add(NativeItem("Application/About", "AvaloniaAboutMenu", AppAbout_OnClick));
        menu.Add(new NativeMenuItemSeparator());
        // App Store builds leave out the update check and the license items together with their
        // separators. This keeps the separators from doubling up.
        if (!AppStoreDistribution.IsEnabled)
        {
            // The update item is always shown but is disabled when the updater reports that it is
            // not supported.
            menu.Add(NativeItem("Application/Check for Updates", "AvaloniaCheckForUpdatesMenu", AppCheckForUpdates_OnClick,
                new MacAutoUpdater().IsSupported));
            menu.Add(new NativeMenuItemSeparator());
        }

        menu.Add(NativeItem("Application/Settings", "AvaloniaPreferencesMenu", AppPreferences_OnClick));
        if (!AppStoreDistribution.IsEnabled)
        {
            menu.Add(new NativeMenuItemSeparator());
            menu.Add(NativeItem("Application/License", "AvaloniaLicenseMenu", AppLicense_OnClick));
        }

        menu.Add(new NativeMenuItemSeparator());
        menu.Add(NativeItem("Application/Quit", "AvaloniaQuitMenu", AppQuit_OnClick));
        return menu;
    }

    private NativeMenuItem NativeItem(string actionName, string key, EventHandler handler, bool isEnabled = true)
    {
        var item = new NativeMenuItem
        {
            Header = CleanMenuHeader(MainWindow.L(key)),
            IsEnabled = isEnabled,
            IsVisible = true
        };
        // The handler is wrapped so that actionName can be checked for duplicates before the
        // handler runs.
        item.Click += (_, args) => InvokeNativeApplicationMenuAction(actionName, handler, args);
        if (System.OperatingSystem.IsMacOS())
        {
            _nativeApplicationMenuHeaders.Add((item, key));
        }

        return item;
    }

    private void InvokeNativeApplicationMenuAction(string actionName, EventHandler handler, EventArgs args)
    {
        // If MainWindow reports this action as a duplicate, the handler is skipped.
        if (MainWindow.SuppressDuplicateNativeMenuAction(actionName, out _))
        {
            return;
        }
        handler?.Invoke(this, args);
    }

    private static string CleanMenuHeader(string? header)
    {
        // Strips underscores and surrounding whitespace; for example "_Quit " becomes "Quit", and
        // null becomes an empty string.
        return (header ?? "").Replace("_", "").Trim();
    }
}
