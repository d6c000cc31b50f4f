/*
 * Provides a fixed dark and light color palette as hex strings, Avalonia brush helpers built from
 * it, a dark style sheet for HTML content, and the event data for a clicked link. Each named brush
 * helper passes its dark flag and a pair of palette constants to the three-argument Brush, which
 * picks one hex and hands it to the one-argument Brush for parsing. The style sheet is assembled
 * by concatenating the dark constants, so changing a dark constant updates native controls and
 * HTML content together. The event data class only stores a link target.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using System.Runtime.Versioning;

namespace ValsaTec;

/// <summary>
/// Every constant is a six-digit hex color. Not every dark entry has a light twin, so some helpers
/// below reuse a different light constant for their light side.
/// </summary>
internal static class TormeRaThemePalette
{
    public const string DarkWindowBackground = "#1E1F2A";
    public const string DarkToolbarBackground = "#20222D";
    public const string DarkPanelBackground = "#242632";
    public const string DarkInputBackground = "#3B3F4E";
    public const string DarkInputBorder = "#707586";
    public const string DarkPrimaryText = "#F2F2F4";
    public const string DarkMenuText = "#DADCE3";
    public const string DarkToolbarIcon = "#AEB3C0";
    public const string DarkSecondaryText = "#C7CBD6";
    public const string DarkMutedText = "#A4A9B8";
    public const string DarkBorder = "#3A3D4A";
    public const string DarkLink = "#B9D5FF";
    public const string DarkResultLink = "#DCE8FA";
    public const string DarkAccent = "#44B987";
    public const string DarkAccentText = "#102018";
    public const string DarkSelectionBackground = "#5C4A16";
    public const string DarkSelectionText = "#FFF2B3";
    public const string DarkErrorText = "#FF8A8A";
    public const string DarkSuccessText = "#72D078";
    public const string DarkProgressTrack = "#333746";
    public const string LightWindowBackground = "#FFFFFF";
    public const string LightToolbarBackground = "#F7F7F7";
    public const string LightPanelBackground = "#FAFAFA";
    public const string LightBorder = "#CCCCCC";
    public const string LightContextBorder = "#DADADF";
    public const string LightSplitter = "#E5E5EA";
    public const string LightPrimaryText = "#000000";
    public const string LightSecondaryText = "#2A2A2A";
    public const string LightProgressTrack = "#E1E7E5";
    public const string LightProgressAccent = "#2C7A5C";
    public const string LightProgressIndeterminateEdge = "#DCE7E2";

    /// <summary>
    /// Parses the string with Color.Parse and wraps it in a new SolidColorBrush on every call, so
    /// callers never share a brush instance. A malformed hex string fails here at parse time rather
    /// than when the brush is drawn.
    /// </summary>
    public static IBrush Brush(string hex)
        => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Chooses the hex before parsing. For example, Brush(true, "#1E1F2A", "#FFFFFF") parses only
    /// "#1E1F2A", and the light value is never checked.
    /// </summary>
    public static IBrush Brush(bool dark, string darkHex, string lightHex)
        => Brush(dark ? darkHex : lightHex);

    public static IBrush WindowBackground(bool dark)
        => Brush(dark, DarkWindowBackground, LightWindowBackground);

    public static IBrush ToolbarBackground(bool dark)
        => Brush(dark, DarkToolbarBackground, LightToolbarBackground);

    public static IBrush PanelBackground(bool dark)
        => Brush(dark, DarkPanelBackground, LightPanelBackground);

    /// <summary>
    /// Uses the same two constants as WindowBackground but returns its own brush instance, so
    /// content and window colors can be split later by changing only this method.
    /// </summary>
    public static IBrush ContentBackground(bool dark)
        => Brush(dark, DarkWindowBackground, LightWindowBackground);

    public static IBrush Border(bool dark)
        => Brush(dark, DarkBorder, LightBorder);

    /// <summary>
    /// Matches Border in dark mode, since both use DarkBorder, but uses the separate
    /// LightContextBorder in light mode.
    /// </summary>
    public static IBrush ContextBorder(bool dark)
        => Brush(dark, DarkBorder, LightContextBorder);

    /// <summary>
    /// Light mode has no dedicated input color and reuses the white window background, while dark
    /// mode uses DarkInputBackground.
    /// </summary>
    public static IBrush InputBackground(bool dark)
        => Brush(dark, DarkInputBackground, LightWindowBackground);

    /// <summary>
    /// Light mode reuses LightBorder, so light inputs share the general border color.
    /// </summary>
    public static IBrush InputBorder(bool dark)
        => Brush(dark, DarkInputBorder, LightBorder);

    /// <summary>
    /// Dark mode reuses DarkBorder, so splitters and borders look the same there, while light mode
    /// uses LightSplitter.
    /// </summary>
    public static IBrush Splitter(bool dark)
        => Brush(dark, DarkBorder, LightSplitter);

    public static IBrush PrimaryText(bool dark)
        => Brush(dark, DarkPrimaryText, LightPrimaryText);

    public static IBrush SecondaryText(bool dark)
        => Brush(dark, DarkSecondaryText, LightSecondaryText);

    public static IBrush ProgressTrack(bool dark)
        => Brush(dark, DarkProgressTrack, LightProgressTrack);

    /// <summary>
    /// DarkAccent also colors the progress fill and percent text in DarkWebViewCss, so native and
    /// HTML progress indicators match in dark mode.
    /// </summary>
    public static IBrush ProgressAccent(bool dark)
        => Brush(dark, DarkAccent, LightProgressAccent);

    /// <summary>
    /// Rebuilt on every access as a complete style element, with !important on most rules so they
    /// override the page's own styles. The span[style*=...] selectors match literal substrings of
    /// inline styles, which is why both the spaced and unspaced forms of red and green are listed.
    /// The hover link, selected-fragment background and border colors are written inline, so
    /// palette changes do not reach them. Scrollbars are styled twice: once through scrollbar-color
    /// and once through the ::-webkit-scrollbar pseudo-elements. The thumb's 3px border in the
    /// track color makes it look inset within the 14px bar.
    /// </summary>
    public static string DarkWebViewCss =>
        "<style id='tormera-dark-theme'>\n" +
        "html, body {\n" +
        "  background: " + DarkWindowBackground + " !important;\n" +
        "  color: " + DarkPrimaryText + " !important;\n" +
        "}\n" +
        "body, table, td, div, p, li {\n" +
        "  color: " + DarkPrimaryText + ";\n" +
        "}\n" +
        "a, a:link, a:visited, a:hover, a:active,\n" +
        "a.folder, a.subsection, a.section, a.toc, a.toc-2,\n" +
        "a.fragment-link, a.subcontents {\n" +
        "  color: " + DarkLink + " !important;\n" +
        "}\n" +
        "a.fragment-link, a.fragment-link:link, a.fragment-link:visited {\n" +
        "  color: " + DarkResultLink + " !important;\n" +
        "}\n" +
        "a.fragment-link:hover, a.fragment-link:active {\n" +
        "  color: #EAF2FF !important;\n" +
        "}\n" +
        "a.orange, a.orange-normal,\n" +
        "span.outlined, span.fragment {\n" +
        "  color: " + DarkAccent + " !important;\n" +
        "}\n" +
        "a.button {\n" +
        "  background: " + DarkPanelBackground + " !important;\n" +
        "  border-color: " + DarkAccent + " !important;\n" +
        "  color: " + DarkAccent + " !important;\n" +
        "}\n" +
        "a.button:hover {\n" +
        "  background: " + DarkAccent + " !important;\n" +
        "  color: " + DarkAccentText + " !important;\n" +
        "}\n" +
        "h2, h3, h4, h4.orange_title,\n" +
        "div.title, div.main-title, div.subtitle,\n" +
        "h2.title {\n" +
        "  color: " + DarkPrimaryText + " !important;\n" +
        "}\n" +
        "div.home,\n" +
        "td.step {\n" +
        "  background: " + DarkPanelBackground + " !important;\n" +
        "}\n" +
        "div.fragment-selected {\n" +
        "  background: #2B3140 !important;\n" +
        "  border-left-color: #6F9BD1 !important;\n" +
        "}\n" +
        "div.fragment-title {\n" +
        "  background: " + DarkWindowBackground + " !important;\n" +
        "  border-bottom-color: " + DarkBorder + " !important;\n" +
        "}\n" +
        "div.fragment-title-bottom {\n" +
        "  background: " + DarkWindowBackground + " !important;\n" +
        "}\n" +
        "td.file-path, div.file-path, a.file_path_link {\n" +
        "  color: " + DarkMutedText + " !important;\n" +
        "}\n" +
        "span.separator,\n" +
        ".info {\n" +
        "  color: " + DarkSecondaryText + " !important;\n" +
        "}\n" +
        "span.searched-word,\n" +
        ".searched-word {\n" +
        "  background: transparent !important;\n" +
        "  color: " + DarkSelectionText + " !important;\n" +
        "}\n" +
        "span[style*='color: red'],\n" +
        "span[style*='color:red'] {\n" +
        "  color: " + DarkErrorText + " !important;\n" +
        "}\n" +
        "span[style*='color:#008000'],\n" +
        "span[style*='color: #008000'],\n" +
        "span[style*='color:green'],\n" +
        "span[style*='color: green'] {\n" +
        "  color: " + DarkSuccessText + " !important;\n" +
        "}\n" +
        "table.message {\n" +
        "  border-top-color: " + DarkBorder + " !important;\n" +
        "  border-bottom-color: " + DarkBorder + " !important;\n" +
        "}\n" +
        "img.help,\n" +
        "image.welcome {\n" +
        "  border-color: " + DarkInputBorder + " !important;\n" +
        "}\n" +
        "div.progress-frame {\n" +
        "  background: " + DarkProgressTrack + " !important;\n" +
        "  border-color: " + DarkBorder + " !important;\n" +
        "}\n" +
        "div.progress-fill,\n" +
        "td.progress-td {\n" +
        "  background: " + DarkAccent + " !important;\n" +
        "}\n" +
        "div.progress-percent {\n" +
        "  color: " + DarkAccent + " !important;\n" +
        "}\n" +
        "html {\n" +
        "  scrollbar-color: " + DarkInputBorder + " " + DarkToolbarBackground + ";\n" +
        "}\n" +
        "::-webkit-scrollbar {\n" +
        "  width: 14px;\n" +
        "  height: 14px;\n" +
        "  background: " + DarkToolbarBackground + ";\n" +
        "}\n" +
        "::-webkit-scrollbar-track {\n" +
        "  background: " + DarkToolbarBackground + ";\n" +
        "}\n" +
        "::-webkit-scrollbar-thumb {\n" +
        "  background: " + DarkInputBorder + ";\n" +
        "  border: 3px solid " + DarkToolbarBackground + ";\n" +
        "  border-radius: 8px;\n" +
        "}\n" +
        "::-webkit-scrollbar-thumb:hover {\n" +
        "  background: " + DarkMutedText + ";\n" +
        "}\n" +
        "::-webkit-scrollbar-corner {\n" +
        "  background: " + DarkToolbarBackground + ";\n" +
        "}\n" +
        "</style>";
}

/// <summary>
/// Carries the target of a clicked link from the web view to its handlers.
/// </summary>
public sealed class TormeRaWebViewLinkClickedEventArgs : EventArgs
{
    /// <summary>
    /// Never null once constructed, because the constructor replaces null with an empty string.
    /// </summary>
    public string Href { get; }

    public TormeRaWebViewLinkClickedEventArgs(string href)
    {
        // Mapping null to "" lets handlers call string methods on Href without a null check, but
        // an empty Href cannot be told apart from a null argument.
        Href = href ?? "";
    }
}
