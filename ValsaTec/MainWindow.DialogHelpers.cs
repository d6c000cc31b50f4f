/*
 * Builds the shared pieces of the main window's dialogs and preferences pages: theme-aware
 * brushes, labelled option rows, button strips, a tabbed preferences header and page containers.
 * On Linux every dialog stays on a fixed light background, and the dark-theme check also returns
 * false there, so text and border brushes always contrast with that background. The other helpers
 * read the theme when they are called, so a dialog built after a theme switch picks up the new
 * colours. It also holds an estimated-progress curve for loads with unknown progress.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Devolutions.AvaloniaTheme.MacOS;
using System.Timers;

namespace ValsaTec;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds or removes a style class on a control; a null control is ignored.
    /// </summary>
    private static void SetControlClass(Control control, string className, bool enabled)
    {
        if (control == null)
        {
            return;
        }

        if (enabled)
        {
            // The Contains check keeps the class from being listed twice when the method is called
            // repeatedly with enabled set.
            if (!control.Classes.Contains(className))
            {
                control.Classes.Add(className);
            }
        }
        else
        {
            // Removing a class that is not present does nothing, so no check is needed here.
            control.Classes.Remove(className);
        }
    }

    // Creates a brush from RGB bytes without resolving Avalonia theme
    // resources.
    private static IBrush BrushFromRgb(byte red, byte green, byte blue)
    {
        return new SolidColorBrush(Avalonia.Media.Color.FromRgb(red, green, blue));
    }

    private static IBrush DialogBackgroundBrush()
    {
        // Linux gets a fixed light background whatever the app theme is.
        if (OperatingSystem.IsLinux())
        {
            return BrushFromRgb(0xFA, 0xFA, 0xFA);
        }

        return IsDialogDarkThemeActive()
            ? TormeRaThemePalette.Brush(TormeRaThemePalette.DarkPanelBackground)
            : BrushFromRgb(0xF6, 0xF1, 0xEF);
    }

    private static IBrush DialogPrimaryTextBrush()
    {
        return IsDialogDarkThemeActive()
            ? TormeRaThemePalette.Brush(TormeRaThemePalette.DarkPrimaryText)
            : BrushFromRgb(0x1C, 0x1C, 0x1E);
    }

    private static IBrush DialogSecondaryTextBrush()
    {
        return IsDialogDarkThemeActive()
            ? TormeRaThemePalette.Brush(TormeRaThemePalette.DarkSecondaryText)
            : BrushFromRgb(0x2E, 0x2E, 0x30);
    }

    private static IBrush DialogBorderBrush()
    {
        return IsDialogDarkThemeActive()
            ? TormeRaThemePalette.Brush(TormeRaThemePalette.DarkBorder)
            : BrushFromRgb(0xD8, 0xD8, 0xD8);
    }

    private static bool IsDialogDarkThemeActive()
    {
        // Linux is excluded so the light Linux background never gets dark-theme text on it.
        return !OperatingSystem.IsLinux()
            && Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
    }

    private double ClampDialogHeightToScreen(double height)
    {
        try
        {
            // Uses the screen the window is on, falling back to the primary screen; if neither is
            // known the height passes through unchanged.
            Avalonia.Platform.Screen? screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
            if (screen == null || screen.Scaling <= 0)
            {
                return height;
            }

            // WorkingArea is in physical pixels, so dividing by Scaling gives device-independent
            // units, and 40 is kept free as a margin. Example: 1400 px at scaling 2 gives 700 - 40
            // = 660, so a requested 800 becomes 660.
            double maximumDipHeight = screen.WorkingArea.Height / screen.Scaling - 40;
            // If the usable height is 300 or less (600 px at scaling 2 gives 260), the requested
            // height is kept rather than shrinking the dialog to almost nothing.
            return maximumDipHeight > 300 ? Math.Min(height, maximumDipHeight) : height;
        }
        catch
        {
            // Any failure while querying screens falls back to the requested height.
            return height;
        }
    }

    private static void ApplyPlatformDialogBackground(Window dialog)
    {
        dialog.Background = DialogBackgroundBrush();
        if (!OperatingSystem.IsLinux())
        {
            // Matches the dialog's theme variant to the app so its built-in controls use the same
            // light or dark styling as the background; on Linux the variant is left as it is.
            dialog.RequestedThemeVariant = IsDialogDarkThemeActive()
                ? ThemeVariant.Dark
                : ThemeVariant.Light;
        }
    }

    private static StackPanel CreateOptionRow(string label, Control control)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        // The fixed 280 label width lines the controls up in one column across stacked rows.
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = 280,
            Foreground = DialogPrimaryTextBrush(),
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(control);
        return row;
    }

    private static StackPanel CreateNumberRow(
        string label,
        NumericUpDown control,
        string suffix)
    {
        var row = CreateOptionRow(label, control);
        // A null, empty or whitespace-only suffix adds no trailing text, so the row ends at the
        // control.
        if (!string.IsNullOrWhiteSpace(suffix))
        {
            row.Children.Add(new TextBlock
            {
                Text = suffix,
                Foreground = DialogPrimaryTextBrush(),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        return row;
    }

    private static Button CreateDialogButton(string content, double width = 90)
    {
        var button = new Button
        {
            Content = content,
            Width = width,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        return button;
    }

    private static StackPanel CreateDialogButtonPanel(params Button[] buttons)
    {
        // Buttons keep their argument order from left to right, and the whole strip is pushed to
        // the right edge.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        foreach (var button in buttons)
        {
            panel.Children.Add(button);
        }

        return panel;
    }

    private static string s_lastNativeMenuActionName = "";
    private static DateTime s_lastNativeMenuActionAt = DateTime.MinValue;
    private static readonly object s_nativeMenuActionLock = new object();
    /// <summary>
    /// Lookups use ordinal comparison, so keys that differ only in letter case are separate
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, string> s_linuxDocumentPortalHostPathCache = new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly object s_linuxDocumentPortalHostPathCacheLock = new object();

    /// <summary>
    /// Estimated percent for a load whose real progress is unknown, as a piecewise-linear curve
    /// that is continuous and slows over time. It rises 3.2 per second to 44.8 at 14 s, then 1.1
    /// per second from 45 to 75.8 at 42 s, then 0.28 per second from there until it reaches 90 at
    /// about 92.7 s, and after that it stays at 90.
    /// </summary>
    internal static double GetEstimatedLoadPercent(DateTime startedAtUtc)
    {
        // Clamping at zero makes a start time in the future read as 0 percent instead of a
        // negative value.
        double elapsedSeconds = Math.Max(0, (DateTime.UtcNow - startedAtUtc).TotalSeconds);
        if (elapsedSeconds <= 14)
        {
            return elapsedSeconds * 3.2;
        }
        if (elapsedSeconds <= 42)
        {
            return 45 + (elapsedSeconds - 14) * 1.1;
        }
        // Example: at 60 s this gives 75.8 + 18 × 0.28 = 80.84; Math.Min holds the value at 90
        // from about 92.7 s to 95 s.
        if (elapsedSeconds <= 95)
        {
            return Math.Min(90, 75.8 + (elapsedSeconds - 42) * 0.28);
        }
        return 90;
    }

    internal static Bitmap? LoadAppIconBitmap()
    {
        using Stream stream = AssetLoader.Open(AppIcon.IconUri);
        return new Bitmap(stream);
    }

    internal static Bitmap? LoadIconBitmap()
    {
        using Stream stream = AssetLoader.Open(AppIcon.IconUri);
        return new Bitmap(stream);
    }

    internal static Border CreatePreferencesTabHeader(List<Button> buttons, Action<int> selectTab)
    {
        bool darkTabs = IsDialogDarkThemeActive();
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };

        var tabSpecs = new[]
        {
            (L("AvaloniaPreferencesGeneral"), "avares://TormeRa/Assets/SFSymbols/preferences.png"),
            (L("AvaloniaPreferencesFileTypes"), "avares://TormeRa/Assets/SFSymbols/file-types.png"),
            (L("AvaloniaPreferencesExport"), "avares://TormeRa/Assets/SFSymbols/export.png")
        };
        for (int i = 0; i < tabSpecs.Length; i++)
        {
            // Copying the loop index gives each click handler its own value; capturing i directly
            // would make every button report the final value of i.
            int tabIndex = i;
            var button = new Button
            {
                Content = new ToolbarState { DarkTabs = darkTabs }.Build(tabSpecs[i].Item1, tabSpecs[i].Item2),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.Classes.Add("preferences-tab");
            if (darkTabs)
            {
                // The "dark" class is added to both the tab buttons and the header border so
                // styles can target both in dark mode.
                button.Classes.Add("dark");
            }
            button.Click += (_, _) => selectTab(tabIndex);
            // Buttons are appended to the caller's list in tab order, so a button's position in
            // that list equals the index its click passes to selectTab.
            buttons.Add(button);
            panel.Children.Add(button);
        }

        var border = new Border { Child = panel };
        border.Classes.Add("preferences-tab-header");
        if (darkTabs)
        {
            border.Classes.Add("dark");
        }
        return border;
    }

    internal static Control CreateStandardPreferencesPage(
        bool centerVertically,
        params Control[] rows)
    {
        // Rows are stacked in a fixed 520-wide column; a top-aligned page gets 22 above and 18
        // below, while a centered page gets no margin.
        var page = new StackPanel
        {
            Width = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = centerVertically
                ? VerticalAlignment.Center
                : VerticalAlignment.Top,
            Margin = centerVertically ? new Thickness(0) : new Thickness(0, 22, 0, 18),
            Spacing = 9
        };

        foreach (var row in rows)
        {
            page.Children.Add(row);
        }

        if (!centerVertically)
        {
            return page;
        }

        // A centered page is wrapped in a stretching Grid so that the page's center alignment
        // applies to the full available height.
        var pageHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        pageHost.Children.Add(page);
        return pageHost;
    }

    internal static Border CreatePreferencesSpacer(double height)
    {
        // The transparent background keeps the spacer invisible while it still takes up the given
        // height.
        return new Border
        {
            Height = height,
            Background = Brushes.Transparent
        };
    }

    internal static Grid CreateStandardPreferencesRow(string label, Control control)
    {
        var row = BuildSettingRow();
        row.Children.Add(BuildSettingLabel(label));
        row.Children.Add(control);
        // The control goes in column 1, while the label stays in the default column 0.
        Grid.SetColumn(control, 1);
        return row;
    }
}
