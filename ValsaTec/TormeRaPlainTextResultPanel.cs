/*
 * Shows plain text, search results, document context or help pages as styled, wrapped lines that
 * are drawn directly on a control, with a vertical scroll bar beside them. The outer panel owns
 * the scroll bar. It passes content, zoom and size changes to a nested surface, and after each
 * change it recomputes the scroll range through UpdateScrollBar. The surface turns a small subset
 * of HTML into logical lines of styled runs using regular expressions. It rewraps those lines into
 * display lines based on an estimated character width, and renders from its first visible line
 * downward. The scroll position is shared as a display-line index: the scroll bar's value sets the
 * surface's FirstVisibleLine. Pointer and key input on the surface drive selection, copying and
 * link clicks, and link clicks come out as the panel's LinkClicked event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace ValsaTec;

/// <summary>
/// The scroll bar counts whole display lines, not pixels, so its Value is used directly as the
/// index of the top line on the surface.
/// </summary>
public sealed class TormeRaPlainTextResultPanel : Border
{
    private readonly Grid _layout;
    private readonly ScrollBar _verticalScrollBar;
    private readonly PlainTextResultSurface _surface;
    /// <summary>
    /// Mirrors the surface's line height so UpdateScrollBar can turn the panel height into a
    /// viewport size in lines; both start at 21.5 for zoom 100.
    /// </summary>
    private double _lineHeight = 21.5;
    private int _zoomPercent = 100;

    public TormeRaPlainTextResultPanel()
    {
        Background = Brushes.White;
        ClipToBounds = true;
        // Focusable is set here and on the surface so that keyboard shortcuts such as Ctrl+C can
        // reach the surface once a click focuses it.
        Focusable = true;

        _surface = new PlainTextResultSurface();
        // Wheel input arrives from the surface and is turned into scroll bar moves, so that
        // scrolling and dragging the thumb follow one path.
        _surface.PointerWheelChanged += OnPointerWheelChanged;
        // The surface raises a bare href string; it is wrapped in event args here, with this panel
        // as the sender.
        _surface.LinkClicked += (_, href) => LinkClicked?.Invoke(this, new TormeRaWebViewLinkClickedEventArgs(href));

        // Minimum 0 and ViewportSize 1 are starting values only; UpdateScrollBar replaces
        // ViewportSize, Maximum and LargeChange once the panel has a size and content.
        _verticalScrollBar = new ScrollBar
        {
            Orientation = Orientation.Vertical,
            Minimum = 0,
            ViewportSize = 1,
            SmallChange = 3,
            LargeChange = 20
        };
        _verticalScrollBar.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                _surface.FirstVisibleLine = Math.Max(0, (int)_verticalScrollBar.Value);
            }
        };

        // The star column gives the surface all the width the auto column does not use, so when
        // the scroll bar is hidden its width goes back to the text.
        _layout = new Grid
        {
            Background = Brushes.White,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        _layout.Children.Add(_surface);
        _layout.Children.Add(_verticalScrollBar);
        // The surface keeps the default column 0; only the scroll bar needs its column set.
        Grid.SetColumn(_verticalScrollBar, 1);

        Child = _layout;
        // A resize can change both the wrap width and the number of lines that fit, so the whole
        // scroll state is recomputed.
        SizeChanged += (_, _) => UpdateScrollBar();
    }

    public event EventHandler<TormeRaWebViewLinkClickedEventArgs>? LinkClicked;

    /// <summary>
    /// Zoom is limited to 50 to 200 percent, and the panel and surface line heights are recomputed
    /// together so that scroll math and drawing agree.
    /// </summary>
    public int ZoomPercent
    {
        get => _zoomPercent;
        set
        {
            _zoomPercent = Math.Clamp(value, 50, 200);
            // Rounds up to whole pixels: zoom 150 gives 21.5 * 1.5 = 32.25, which becomes 33; zoom
            // 50 gives 10.75, which becomes 11.
            _lineHeight = Math.Ceiling(21.5 * _zoomPercent / 100d);
            _surface.ZoomPercent = _zoomPercent;
            // The surface font sizes change in the ZoomPercent setter, which also rewraps; the
            // line height is set separately because the surface does not derive it from zoom.
            _surface.LineHeight = _lineHeight;
            UpdateScrollBar();
        }
    }

    /// <summary>
    /// Null text is treated as empty. The scroll position is reset in both places: setting Value to
    /// 0 when it is already 0 raises no change, so the surface line is also set directly.
    /// </summary>
    public void SetText(string text)
    {
        _surface.SetText(text ?? "");
        _verticalScrollBar.Value = 0;
        _surface.FirstVisibleLine = 0;
        // Posting at Loaded priority runs the range update after layout, so it sees the new line
        // count and the surface's current bounds rather than the values from before the content
        // change.
        Dispatcher.UIThread.Post(UpdateScrollBar, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Search results go through the same reset and deferred range update as plain text; only the
    /// surface parser differs.
    /// </summary>
    public void SetSearchResultsHtml(string html)
    {
        _surface.SetSearchResultsHtml(html ?? "");
        _verticalScrollBar.Value = 0;
        _surface.FirstVisibleLine = 0;
        Dispatcher.UIThread.Post(UpdateScrollBar, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Document context HTML is parsed by the same search-result parser as SetSearchResultsHtml, so
    /// it supports the same classes and roles.
    /// </summary>
    public void SetDocumentContextHtml(string html)
    {
        _surface.SetDocumentContextHtml(html ?? "");
        _verticalScrollBar.Value = 0;
        _surface.FirstVisibleLine = 0;
        Dispatcher.UIThread.Post(UpdateScrollBar, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Help HTML uses the help parser, which records element ids as anchors that ScrollToElement
    /// can later jump to.
    /// </summary>
    public void SetHelpHtml(string html)
    {
        _surface.SetHelpHtml(html ?? "");
        _verticalScrollBar.Value = 0;
        _surface.FirstVisibleLine = 0;
        Dispatcher.UIThread.Post(UpdateScrollBar, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Deferred at Loaded priority so that a call made right after setting content sees the
    /// rewrapped lines; anchor line indexes depend on the wrap width, which UpdateScrollBar sets
    /// first.
    /// </summary>
    public void ScrollToElement(string elementId)
    {
        if (string.IsNullOrWhiteSpace(elementId))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            UpdateScrollBar();
            // If there is no anchor with that id, the first line that contains a Fragment run is
            // used instead, so context views still scroll to the matched fragment.
            var lineIndex = _surface.FindElementLine(elementId);
            if (lineIndex < 0)
            {
                lineIndex = _surface.FindFirstFragmentLine();
            }

            if (lineIndex < 0)
            {
                return;
            }

            var value = Math.Clamp(Math.Max(0, lineIndex - 1), _verticalScrollBar.Minimum, _verticalScrollBar.Maximum);
            _verticalScrollBar.Value = value;
            _surface.FirstVisibleLine = (int)value;
            _surface.InvalidateVisual();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// These three members pass through to the surface, which owns the selection and the clipboard
    /// access.
    /// </summary>
    public bool HasSelection => _surface.HasSelection;

    public bool CopySelectionToClipboard() => _surface.CopySelectionToClipboard();

    public bool SelectAllText() => _surface.SelectAllText();

    /// <summary>
    /// When nothing scrolls, the event is left unhandled so that an outer scroll viewer can still
    /// take the wheel.
    /// </summary>
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (_verticalScrollBar.Maximum <= 0)
        {
            return;
        }

        // Each wheel notch moves SmallChange lines, against the wheel's sign: a Delta.Y of 1 (up)
        // gives -3, and -1 (down) gives +3.
        var delta = -e.Delta.Y * _verticalScrollBar.SmallChange;
        _verticalScrollBar.Value = Math.Clamp(_verticalScrollBar.Value + delta, _verticalScrollBar.Minimum, _verticalScrollBar.Maximum);
        // Marking the event handled stops it from also scrolling an enclosing container.
        e.Handled = true;
    }

    /// <summary>
    /// Recomputes wrap width, viewport size in lines and the largest top line, then clamps the
    /// current position to fit. Every content, zoom and size change goes through here.
    /// </summary>
    private void UpdateScrollBar()
    {
        // Before the surface has been measured, its width can be 0 or not finite, so the panel
        // width less 24 is used as an estimate.
        var viewportWidth = _surface.Bounds.Width > 0 && double.IsFinite(_surface.Bounds.Width)
            ? _surface.Bounds.Width
            : Bounds.Width - 24;

        // The width is set before asking for the largest top line, because rewrapping changes how
        // many display lines there are.
        _surface.SetLayoutWidth(Math.Max(120, viewportWidth));

        var viewportHeight = Math.Max(1, Bounds.Height);
        // Whole lines only: a panel 430 high with a 21.5 line height gives floor(20) = 20 viewport
        // lines, so LargeChange is 19 and paging keeps one line of overlap.
        var viewportLines = Math.Max(1, Math.Floor(viewportHeight / Math.Max(1, _lineHeight)));
        // The maximum is computed from real per-line heights on the surface, since spacer lines
        // and help images are not one line height tall.
        var maxFirstLine = _surface.GetMaxFirstVisibleLine(viewportHeight);

        _verticalScrollBar.ViewportSize = viewportLines;
        _verticalScrollBar.Maximum = maxFirstLine;
        _verticalScrollBar.LargeChange = Math.Max(1, viewportLines - 1);
        _verticalScrollBar.SmallChange = 3;
        // A Maximum of 0 means all content fits, so the bar is hidden and its auto column
        // collapses.
        _verticalScrollBar.IsVisible = maxFirstLine > 0;

        // After content shrinks or the panel grows, the old position can be past the new maximum,
        // so it is pulled back to the last valid top line.
        if (_verticalScrollBar.Value > maxFirstLine)
        {
            _verticalScrollBar.Value = maxFirstLine;
        }

        // Resynchronises the surface with the possibly clamped Value, then forces a redraw even
        // when the top line did not change.
        _surface.FirstVisibleLine = Math.Max(0, (int)_verticalScrollBar.Value);
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Does all parsing, wrapping, drawing, hit testing and selection. Selection positions, the top
    /// line and anchors all index into _wrappedLines, not into the source lines.
    /// </summary>
    private sealed class PlainTextResultSurface : Control
    {
        /// <summary>
        /// Left margin in pixels. It is used by drawing, by every hit-test walk and by the wrap
        /// width estimate, so it has to match in all of them.
        /// </summary>
        private const double ContentLeft = 20;

        /// <summary>
        /// Index into _wrappedLines of the line drawn at the top; the upper bound is applied where
        /// it is read.
        /// </summary>
        private int _firstVisibleLine;
        /// <summary>
        /// Base text size at zoom 100; headings scale from this value and Path runs use
        /// _pathFontSize instead.
        /// </summary>
        private double _fontSize = 14.5;
        private double _pathFontSize = 12.5;
        private double _lineHeight = 21.5;
        private double _layoutWidth = 800;
        /// <summary>
        /// Logical lines as produced by the parser or by splitting on newlines, before wrapping;
        /// RewrapLines rebuilds the display lines from these whenever width or font size changes.
        /// </summary>
        private StyledLine[] _sourceLines = Array.Empty<StyledLine>();
        /// <summary>
        /// Display lines after wrapping. Drawing, scroll range, selection and anchors all work on
        /// this array.
        /// </summary>
        private StyledLine[] _wrappedLines = Array.Empty<StyledLine>();
        /// <summary>
        /// Maps element ids to their first display line. The comparer ignores case, so
        /// FindElementLine matches ids regardless of case.
        /// </summary>
        private readonly Dictionary<string, int> _anchorLines = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Href under the pointer at press time. A click fires this href, not the one under the
        /// release point.
        /// </summary>
        private string _pressedHref = "";
        /// <summary>
        /// Href of the result last clicked. Every line that has a run with this href gets the
        /// selected-result band.
        /// </summary>
        private string _selectedResultHref = "";
        /// <summary>
        /// True between a left press and its release; _selectionMoved becomes true once the pointer
        /// has moved more than 3 pixels from the press point.
        /// </summary>
        private bool _isSelecting;
        private bool _selectionMoved;
        private Point _pointerDownPoint;
        /// <summary>
        /// Where the drag started and where it is now; either may come first, and
        /// TryGetNormalizedSelection orders them.
        /// </summary>
        private TextPosition? _selectionAnchor;
        private TextPosition? _selectionEnd;
        private readonly Typeface _normalTypeface = new(new FontFamily("Arial"), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        private readonly Typeface _boldTypeface = new(new FontFamily("Arial"), FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
        /// <summary>
        /// Holds a bitmap, or null for a source that failed to load, keyed by the exact source
        /// string.
        /// </summary>
        private readonly Dictionary<string, Bitmap?> _imageCache = new(StringComparer.Ordinal);

        /// <summary>
        /// Picks typeface, size and brush for text runs. FileIcon, FragmentIcon, MessageIcon and
        /// HelpImage instead mark one-character image runs.
        /// </summary>
        private enum TextRole
        {
            Normal,
            FileName,
            FileIcon,
            FragmentIcon,
            MessageIcon,
            HelpImage,
            Path,
            Heading2,
            Heading3,
            Bold,
            Link,
            LinkBold,
            HelpToc,
            HelpTocMajor,
            Button,
            Outlined,
            Fragment,
            SearchWord
        }

        /// <summary>
        /// Chooses the label and accent color of the drawn fallback file icon when no icon bitmap
        /// loads.
        /// </summary>
        private enum FileIconKind
        {
            None,
            Text,
            Doc,
            Docx,
            Xls,
            Xlsx,
            Ppt,
            Pptx,
            Odt,
            Ods,
            Pdf,
            Wpd,
            Email,
            WpsWriter,
            WpsSpreadsheet,
            WpsPresentation,
            Ofd,
            Xmind,
            Cnki
        }

        /// <summary>
        /// Marks styles inside a fragment div so that its closing tag can add extra spacing below
        /// it.
        /// </summary>
        private enum BlockKind
        {
            None,
            Fragment
        }

        /// <summary>
        /// Carried on a style so that an img tag inside that element becomes the matching image run
        /// role; with None, an image becomes a MessageIcon.
        /// </summary>
        private enum ImageRole
        {
            None,
            FileIcon,
            FragmentArrow,
            HelpImage
        }

        /// <summary>
        /// One entry of the parser's style stack: an opening tag pushes one, and its closing tag
        /// pops it.
        /// </summary>
        private readonly struct TextStyle
        {
            public TextStyle(TextRole role, string href, FileIconKind iconKind = FileIconKind.None, ImageRole imageRole = ImageRole.None, BlockKind blockKind = BlockKind.None)
            {
                Role = role;
                Href = href ?? "";
                IconKind = iconKind;
                ImageRole = imageRole;
                BlockKind = blockKind;
            }

            public TextRole Role { get; }
            public string Href { get; }
            public FileIconKind IconKind { get; }
            public ImageRole ImageRole { get; }
            public BlockKind BlockKind { get; }
        }

        /// <summary>
        /// A caret position: display line index and character offset within that line's Text, where
        /// each image run counts as one character.
        /// </summary>
        private readonly struct TextPosition
        {
            public TextPosition(int lineIndex, int charIndex)
            {
                LineIndex = lineIndex;
                CharIndex = charIndex;
            }

            public int LineIndex { get; }
            public int CharIndex { get; }
        }

        /// <summary>
        /// A piece of text with one role and href. Image runs hold a single placeholder character
        /// in Text and the image source in IconSource.
        /// </summary>
        private readonly struct StyledRun
        {
            public StyledRun(string text, TextRole role, string href = "", FileIconKind iconKind = FileIconKind.None, string iconSource = "")
            {
                Text = text ?? "";
                Role = role;
                Href = href ?? "";
                IconKind = iconKind;
                IconSource = iconSource ?? "";
            }

            public string Text { get; }
            public TextRole Role { get; }
            public string Href { get; }
            public FileIconKind IconKind { get; }
            public string IconSource { get; }

            /// <summary>
            /// Returns a new run with the extra text and the same style; the struct itself is never
            /// changed.
            /// </summary>
            public StyledRun Append(string text)
            {
                return new StyledRun(Text + text, Role, Href, IconKind, IconSource);
            }
        }

        /// <summary>
        /// An immutable display or source line. Text is the concatenation of all run texts, so a
        /// character offset spans all runs in order.
        /// </summary>
        private sealed class StyledLine
        {
            public StyledLine(StyledRun[]? runs, double heightScale = 1, string anchorId = "")
            {
                Runs = runs ?? Array.Empty<StyledRun>();
                Text = string.Concat(Runs.Select(x => x.Text));
                // The height multiplier applies only to lines without a help image, and is limited
                // to 0.1 through 3.0 of the base line height.
                HeightScale = Math.Clamp(heightScale, 0.1, 3.0);
                AnchorId = anchorId ?? "";
            }

            public StyledRun[] Runs { get; }
            public string Text { get; }
            public double HeightScale { get; }
            public string AnchorId { get; }

            /// <summary>
            /// A shared blank line of normal height; FromText and Slice return it instead of
            /// creating empty lines.
            /// </summary>
            public static readonly StyledLine Empty = new(Array.Empty<StyledRun>());

            public static StyledLine FromText(string text, TextRole role)
            {
                return string.IsNullOrEmpty(text) ? Empty : new StyledLine(new[] { new StyledRun(text, role) });
            }

            /// <summary>
            /// Copies the part of each run that overlaps [start, start + length). For example, runs
            /// "ab" (Bold) and "cde" (Normal) with Slice(1, 3) give "b" (Bold) and "cd" (Normal).
            /// </summary>
            public StyledLine Slice(int start, int length)
            {
                if (length <= 0 || Runs.Length == 0)
                {
                    return Empty;
                }

                var pieces = new List<StyledRun>();
                var runStart = 0;
                var end = start + length;
                foreach (var run in Runs)
                {
                    var runEnd = runStart + run.Text.Length;
                    var overlapStart = Math.Max(start, runStart);
                    var overlapEnd = Math.Min(end, runEnd);
                    if (overlapEnd > overlapStart)
                    {
                        var localStart = overlapStart - runStart;
                        var localLength = overlapEnd - overlapStart;
                        pieces.Add(new StyledRun(run.Text.Substring(localStart, localLength), run.Role, run.Href, run.IconKind, run.IconSource));
                    }

                    runStart = runEnd;
                    // Runs after the end of the range cannot overlap it, so the walk stops early.
                    if (runStart >= end)
                    {
                        break;
                    }
                }

                // Only the piece that starts at offset 0 keeps the anchor, so when an anchored
                // line wraps, its id resolves to the first piece.
                var anchorId = start == 0 ? AnchorId : "";
                return pieces.Count == 0 ? Empty : new StyledLine(pieces.ToArray(), anchorId: anchorId);
            }

            /// <summary>
            /// Drops trailing whitespace through Slice, so the runs keep their roles, and the
            /// original instance is returned when there is nothing to trim.
            /// </summary>
            public StyledLine TrimEnd()
            {
                if (Runs.Length == 0 || Text.Length == 0)
                {
                    return this;
                }

                var end = Text.Length;
                while (end > 0 && char.IsWhiteSpace(Text[end - 1]))
                {
                    end--;
                }

                return end == Text.Length ? this : Slice(0, end);
            }

            /// <summary>
            /// Keeps runs and anchor and changes only the height multiplier; the new value is
            /// clamped by the constructor.
            /// </summary>
            public StyledLine WithHeightScale(double heightScale) => new StyledLine(Runs, heightScale, AnchorId);

            public bool ContainsRole(TextRole role)
            {
                return Runs.Any(run => run.Role == role);
            }
        }

        /// <summary>
        /// Press, move and release together form the click-or-drag state machine; KeyDown handles
        /// the Ctrl shortcuts.
        /// </summary>
        public PlainTextResultSurface()
        {
            ClipToBounds = true;
            Focusable = true;
            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
            KeyDown += OnKeyDown;
        }

        public event EventHandler<string>? LinkClicked;

        public int LineCount => _wrappedLines.Length;

        /// <summary>
        /// Set by the panel on zoom changes. It is the base height for every text line and the
        /// vertical reference for centering icons.
        /// </summary>
        public double LineHeight
        {
            get => _lineHeight;
            set
            {
                _lineHeight = Math.Max(1, value);
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Only clamped at zero here; Render and GetVisibleLineIndexAtY limit it to the last line
        /// when they use it. Redraws only when the value changes.
        /// </summary>
        public int FirstVisibleLine
        {
            get => _firstVisibleLine;
            set
            {
                var normalized = Math.Max(0, value);
                if (_firstVisibleLine == normalized)
                {
                    return;
                }

                _firstVisibleLine = normalized;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Write-only: font sizes scale with zoom, limited to 50 to 200, and lines are rewrapped
        /// because the characters-per-line estimate depends on font size.
        /// </summary>
        public int ZoomPercent
        {
            set
            {
                var normalized = Math.Clamp(value, 50, 200);
                // At zoom 150 the body font is 14.5 * 150 / 100 = 21.75 and the path font is
                // 18.75.
                _fontSize = 14.5 * normalized / 100;
                _pathFontSize = 12.5 * normalized / 100;
                RewrapLines();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Every content setter clears the selection and the selected-result highlight first,
        /// because old positions and hrefs do not apply to the new lines.
        /// </summary>
        public void SetText(string text)
        {
            ClearSelection();
            _selectedResultHref = "";
            _anchorLines.Clear();
            // Each text line becomes one Normal run; empty lines become the shared Empty line and
            // keep their vertical space.
            _sourceLines = NormalizeLines(text)
                .Select(x => StyledLine.FromText(x, TextRole.Normal))
                .ToArray();
            RewrapLines();
            _firstVisibleLine = 0;
            InvalidateVisual();
        }

        /// <summary>
        /// Anchors are cleared here and rebuilt by RewrapLines from the anchor ids that the parsed
        /// lines carry.
        /// </summary>
        public void SetSearchResultsHtml(string html)
        {
            ClearSelection();
            _selectedResultHref = "";
            _anchorLines.Clear();
            _sourceLines = ParseSearchResultsHtml(html);
            RewrapLines();
            _firstVisibleLine = 0;
            InvalidateVisual();
        }

        /// <summary>
        /// Uses the search-result parser, so fragment and search-word markup is handled the same
        /// way as in search results.
        /// </summary>
        public void SetDocumentContextHtml(string html)
        {
            ClearSelection();
            _selectedResultHref = "";
            _anchorLines.Clear();
            _sourceLines = ParseSearchResultsHtml(html);
            RewrapLines();
            _firstVisibleLine = 0;
            InvalidateVisual();
        }

        /// <summary>
        /// Does not clear _anchorLines itself; RewrapLines replaces the map with the anchors of the
        /// parsed help lines.
        /// </summary>
        public void SetHelpHtml(string html)
        {
            ClearSelection();
            _selectedResultHref = "";
            _sourceLines = ParseHelpHtml(html);
            RewrapLines();
            _firstVisibleLine = 0;
            InvalidateVisual();
        }

        /// <summary>
        /// Returns -1 for blank or unknown ids; the lookup ignores case because of the map's
        /// comparer.
        /// </summary>
        public int FindElementLine(string elementId)
        {
            if (string.IsNullOrWhiteSpace(elementId))
            {
                return -1;
            }

            return _anchorLines.TryGetValue(elementId, out var lineIndex) ? lineIndex : -1;
        }

        /// <summary>
        /// Linear scan for the first display line that contains a Fragment run; -1 when there is
        /// none.
        /// </summary>
        public int FindFirstFragmentLine()
        {
            for (var i = 0; i < _wrappedLines.Length; i++)
            {
                if (_wrappedLines[i].ContainsRole(TextRole.Fragment))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the smallest first-line index whose lines down to the last one fit in the
        /// viewport, summing variable line heights from the end. It is 0 when all content fits,
        /// which hides the scroll bar.
        /// </summary>
        public int GetMaxFirstVisibleLine(double viewportHeight)
        {
            if (_wrappedLines.Length == 0)
            {
                return 0;
            }

            double consumedHeight = 0;
            for (var lineIndex = _wrappedLines.Length - 1; lineIndex >= 0; lineIndex--)
            {
                consumedHeight += GetVisualLineHeight(_wrappedLines[lineIndex]);
                // Stops on the first line that makes the bottom block at least one viewport high.
                // When that block is taller than the view, the next line starts it, so the last
                // line is never cut off.
                if (consumedHeight >= viewportHeight)
                {
                    return consumedHeight > viewportHeight ? Math.Min(lineIndex + 1, _wrappedLines.Length - 1) : lineIndex;
                }
            }

            // Reached when all lines together are shorter than the viewport, which means there is
            // nothing to scroll.
            return 0;
        }

        /// <summary>
        /// Widths below 120 are raised to 120, and changes smaller than one pixel are ignored so
        /// that tiny bound changes do not trigger a full rewrap.
        /// </summary>
        public void SetLayoutWidth(double width)
        {
            width = Math.Max(120, width);
            if (Math.Abs(width - _layoutWidth) < 1)
            {
                return;
            }

            _layoutWidth = width;
            RewrapLines();
            InvalidateVisual();
        }

        /// <summary>
        /// Paints the background, then walks lines from the top line down, keeping a running y of
        /// variable line heights and a running x of run advances.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            base.Render(context);
            context.FillRectangle(Brushes.White, Bounds);

            if (_wrappedLines.Length == 0)
            {
                return;
            }

            // Clamped here because FirstVisibleLine has no upper bound of its own.
            var startLine = Math.Clamp(_firstVisibleLine, 0, Math.Max(0, _wrappedLines.Length - 1));
            double y = 0;
            // Continues one line height past the bottom edge so that a partly visible last line is
            // still drawn.
            for (var i = startLine; i < _wrappedLines.Length && y < Bounds.Height + _lineHeight; i++)
            {
                var lineHeight = GetVisualLineHeight(_wrappedLines[i]);
                double x = ContentLeft;
                // Text sits 3 pixels below the line top; icons measure their vertical centering
                // from this same point.
                var yText = y + 3;

                // Backgrounds are drawn first, the result band under the selection, so that the
                // text runs drawn afterwards stay on top.
                DrawSelectedResultForLine(context, _wrappedLines[i], y, lineHeight);
                DrawSelectionForLine(context, i, y, lineHeight);

                foreach (var run in _wrappedLines[i].Runs)
                {
                    if (string.IsNullOrEmpty(run.Text))
                    {
                        continue;
                    }

                    // Image runs draw themselves and return how far x moves, which matches
                    // GetImageRunAdvance so that hit tests line up.
                    if (IsImageRole(run.Role))
                    {
                        x += DrawImageRun(context, run, new Point(x, yText));
                        continue;
                    }

                    var formatted = new FormattedText(
                        run.Text,
                        CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight,
                        GetTypeface(run.Role),
                        GetFontSize(run.Role),
                        GetBrush(run.Role));

                    // Buttons get a bordered box 18 pixels wider than the text, with the text
                    // inset by 9, and a 3 pixel gap after it. Together that is the extra 21 that
                    // GetRunAdvance adds.
                    if (run.Role == TextRole.Button)
                    {
                        var buttonRect = new Rect(x, yText - 2, formatted.WidthIncludingTrailingWhitespace + 18, formatted.Height + 6);
                        context.DrawRectangle(ButtonBackgroundBrush, ButtonBorderPen, buttonRect);
                        context.DrawText(formatted, new Point(x + 9, yText + 1));
                        x += buttonRect.Width + 3;
                    }
                    else
                    {
                        context.DrawText(formatted, new Point(x, yText));
                        x += formatted.WidthIncludingTrailingWhitespace;
                    }
                }

                y += lineHeight;
            }
        }

        /// <summary>
        /// Only the left button starts a click or selection. The pointer is captured so that drags
        /// past the control's edge still reach this control.
        /// </summary>
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            Focus(NavigationMethod.Pointer);
            var position = e.GetPosition(this);
            _pointerDownPoint = position;
            // The href is remembered at press time, so a click fires only if the release is near
            // this same point.
            _pressedHref = GetLinkAtPoint(position);
            _isSelecting = true;
            _selectionMoved = false;
            _selectionAnchor = GetTextPositionAtPoint(position);
            // Anchor and end start equal, so a plain click yields an empty selection and
            // HasSelection stays false.
            _selectionEnd = _selectionAnchor;
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        /// <summary>
        /// During a press, moves beyond 3 pixels switch to drag selection, and the flag stays set
        /// even if the pointer returns near the start. Without a press, the cursor only shows
        /// whether a link is under the pointer.
        /// </summary>
        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (_isSelecting)
            {
                var point = e.GetPosition(this);
                if (Distance(point, _pointerDownPoint) > 3)
                {
                    _selectionMoved = true;
                }

                if (_selectionMoved)
                {
                    _selectionEnd = GetTextPositionAtPoint(point);
                    InvalidateVisual();
                }

                Cursor = new Cursor(StandardCursorType.Ibeam);
                e.Handled = true;
                return;
            }

            Cursor = string.IsNullOrWhiteSpace(GetLinkAtPoint(e.GetPosition(this))) ? null : new Cursor(StandardCursorType.Hand);
        }

        /// <summary>
        /// A release counts as a click when the pointer never left the 3 pixel radius. A click
        /// clears any selection and may fire a link; a drag that selected nothing is also cleared.
        /// </summary>
        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!_isSelecting)
            {
                return;
            }

            var position = e.GetPosition(this);
            var wasClick = !_selectionMoved && Distance(position, _pointerDownPoint) <= 3;
            _isSelecting = false;
            e.Pointer.Capture(null);

            if (wasClick)
            {
                ClearSelection();
                if (!string.IsNullOrWhiteSpace(_pressedHref))
                {
                    // Only result links move the selected-result band; other links fire without
                    // changing which result is highlighted.
                    if (IsResultLink(_pressedHref))
                    {
                        _selectedResultHref = _pressedHref;
                    }

                    LinkClicked?.Invoke(this, _pressedHref);
                }
            }
            else if (!HasSelection)
            {
                ClearSelection();
            }

            _pressedHref = "";
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Handles Ctrl+C and Ctrl+A. Handled is set only when the action happened, so with no
        /// selection Ctrl+C keeps bubbling.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                return;
            }

            if (e.Key == Key.C)
            {
                e.Handled = CopySelectionToClipboard();
            }
            else if (e.Key == Key.A)
            {
                e.Handled = SelectAllText();
            }
        }

        /// <summary>
        /// Walks the runs of the line under the point, using the same advances as Render. Returns
        /// an empty string for the left margin, for points past the last run, or for runs without
        /// an href.
        /// </summary>
        private string GetLinkAtPoint(Point point)
        {
            if (_wrappedLines.Length == 0 || point.X < ContentLeft || point.Y < 0)
            {
                return "";
            }

            var lineIndex = GetVisibleLineIndexAtY(point.Y);
            if (lineIndex < 0 || lineIndex >= _wrappedLines.Length)
            {
                return "";
            }

            double x = ContentLeft;
            foreach (var run in _wrappedLines[lineIndex].Runs)
            {
                if (string.IsNullOrEmpty(run.Text))
                {
                    continue;
                }

                var advance = GetRunAdvance(run);
                // Both edges are inclusive, so on a shared boundary the earlier run wins.
                if (point.X >= x && point.X <= x + advance)
                {
                    return run.Href;
                }

                x += advance;
            }

            return "";
        }

        /// <summary>
        /// Recognises result links by one of two prefixes, ignoring case.
        /// </summary>
        private static bool IsResultLink(string href)
        {
            return href.StartsWith("tormera://show", StringComparison.OrdinalIgnoreCase) ||
                   href.StartsWith("show|", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares hrefs exactly. A result that spans several lines gets a band on each line,
        /// drawn from 9 pixels left of the text to 4 pixels short of the right edge, with a 3 pixel
        /// bar on the left.
        /// </summary>
        private void DrawSelectedResultForLine(DrawingContext context, StyledLine line, double lineTop, double visualLineHeight)
        {
            if (string.IsNullOrEmpty(_selectedResultHref) ||
                !line.Runs.Any(run => run.Href == _selectedResultHref))
            {
                return;
            }

            const double x = ContentLeft - 9;
            var width = Math.Max(0, Bounds.Width - x - 4);
            context.FillRectangle(SelectedResultBrush, new Rect(x, lineTop, width, visualLineHeight));
            context.FillRectangle(SelectedResultBarBrush, new Rect(x, lineTop, 3, visualLineHeight));
        }

        /// <summary>
        /// Draws the selection for one line. Inner lines are covered from column 0 to their end,
        /// while the first and last lines use the character offsets of the selection's start and
        /// end.
        /// </summary>
        private void DrawSelectionForLine(DrawingContext context, int lineIndex, double lineTop, double visualLineHeight)
        {
            if (!TryGetNormalizedSelection(out var start, out var end) ||
                lineIndex < start.LineIndex || lineIndex > end.LineIndex ||
                lineIndex < 0 || lineIndex >= _wrappedLines.Length)
            {
                return;
            }

            var line = _wrappedLines[lineIndex];
            var selectionStart = lineIndex == start.LineIndex ? start.CharIndex : 0;
            var selectionEnd = lineIndex == end.LineIndex ? end.CharIndex : line.Text.Length;
            selectionStart = Math.Clamp(selectionStart, 0, line.Text.Length);
            selectionEnd = Math.Clamp(selectionEnd, 0, line.Text.Length);
            if (selectionEnd <= selectionStart)
            {
                return;
            }

            var x1 = GetXForCharacterIndex(line, selectionStart);
            var x2 = GetXForCharacterIndex(line, selectionEnd);
            // A selection that covers only characters with no width still gets a visible 2 pixel
            // mark.
            if (x2 <= x1)
            {
                x2 = x1 + 2;
            }

            context.FillRectangle(SelectionBrush, new Rect(x1, lineTop + 1, x2 - x1, Math.Max(1, visualLineHeight - 1)));
        }

        /// <summary>
        /// Maps a point to the nearest caret. The line comes from the variable heights below the
        /// top line. Points left of the margin map to offset 0, and points past the last run map to
        /// the end of the line.
        /// </summary>
        private TextPosition GetTextPositionAtPoint(Point point)
        {
            if (_wrappedLines.Length == 0)
            {
                return new TextPosition(0, 0);
            }

            var lineIndex = GetVisibleLineIndexAtY(Math.Max(0.0, point.Y));
            lineIndex = Math.Clamp(lineIndex, 0, _wrappedLines.Length - 1);
            var line = _wrappedLines[lineIndex];
            if (line.Text.Length == 0 || point.X <= ContentLeft)
            {
                return new TextPosition(lineIndex, 0);
            }

            double x = ContentLeft;
            var charOffset = 0;
            foreach (var run in line.Runs)
            {
                if (string.IsNullOrEmpty(run.Text))
                {
                    continue;
                }

                var advance = GetRunAdvance(run);
                if (point.X <= x + advance)
                {
                    // An image counts as one character, and its halfway point decides the side.
                    // With a 24.5 pixel icon starting at x 20, a point at 35 (past 32.25) puts the
                    // caret after the icon.
                    var characterIndex = IsImageRole(run.Role)
                        ? charOffset + (point.X > x + advance / 2.0 ? run.Text.Length : 0)
                        : charOffset + GetCharacterIndexInTextRun(run, point.X - x);
                    return new TextPosition(lineIndex, Math.Clamp(characterIndex, 0, line.Text.Length));
                }

                x += advance;
                charOffset += run.Text.Length;
            }

            return new TextPosition(lineIndex, line.Text.Length);
        }

        /// <summary>
        /// Adds variable line heights starting at the top line. Points below all lines map to the
        /// last line, so dragging below the content selects to the end.
        /// </summary>
        private int GetVisibleLineIndexAtY(double y)
        {
            if (_wrappedLines.Length == 0)
            {
                return -1;
            }

            y = Math.Max(0, y);
            double consumedHeight = 0;
            var startLine = Math.Clamp(_firstVisibleLine, 0, Math.Max(0, _wrappedLines.Length - 1));
            for (var i = startLine; i < _wrappedLines.Length; i++)
            {
                var lineHeight = GetVisualLineHeight(_wrappedLines[i]);
                if (y < consumedHeight + lineHeight)
                {
                    return i;
                }

                consumedHeight += lineHeight;
            }

            return _wrappedLines.Length - 1;
        }

        /// <summary>
        /// A line containing a help image is as tall as the scaled image plus 22 pixels. Other
        /// lines use the base height times their scale, so a 0.45 spacer at 21.5 is 9.675 pixels.
        /// </summary>
        private double GetVisualLineHeight(StyledLine line)
        {
            var helpImageRun = line.Runs.FirstOrDefault(run => run.Role == TextRole.HelpImage);
            if (helpImageRun.Role == TextRole.HelpImage)
            {
                var imageSize = GetHelpImageDisplaySize(GetBitmap(helpImageRun.IconSource));
                return imageSize.Height + 22;
            }

            return Math.Max(1, _lineHeight * Math.Clamp(line.HeightScale, 0.1, 3.0));
        }

        /// <summary>
        /// The inverse of the caret lookup: adds run advances up to the run that holds the index,
        /// then measures a prefix of that run.
        /// </summary>
        private double GetXForCharacterIndex(StyledLine line, int characterIndex)
        {
            double x = ContentLeft;
            var charOffset = 0;
            characterIndex = Math.Clamp(characterIndex, 0, line.Text.Length);
            foreach (var run in line.Runs)
            {
                if (string.IsNullOrEmpty(run.Text))
                {
                    continue;
                }

                var runLength = run.Text.Length;
                if (characterIndex <= charOffset)
                {
                    return x;
                }

                if (characterIndex >= charOffset + runLength)
                {
                    x += GetRunAdvance(run);
                    charOffset += runLength;
                    continue;
                }

                if (IsImageRole(run.Role))
                {
                    return characterIndex <= charOffset ? x : x + GetImageRunAdvance(run);
                }

                return x + MeasureTextPrefix(run, characterIndex - charOffset);
            }

            return x;
        }

        /// <summary>
        /// Binary search for the smallest prefix whose width reaches localX, then picks the nearer
        /// of the two character edges around it. With prefix widths 0, 7, 14 and 21 and a localX of
        /// 12, it settles on 2, because 14 is nearer than 7.
        /// </summary>
        private int GetCharacterIndexInTextRun(StyledRun run, double localX)
        {
            if (localX <= 0)
            {
                return 0;
            }

            var runLength = run.Text.Length;
            var totalWidth = MeasureTextRun(run).WidthIncludingTrailingWhitespace;
            if (localX >= totalWidth)
            {
                return runLength;
            }

            var low = 0;
            var high = runLength;
            while (low < high)
            {
                var middle = (low + high) / 2;
                if (MeasureTextPrefix(run, middle) < localX)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            var index = Math.Clamp(low, 0, runLength);
            if (index <= 0 || index >= runLength)
            {
                return index;
            }

            var leftDistance = Math.Abs(localX - MeasureTextPrefix(run, index - 1));
            var rightDistance = Math.Abs(MeasureTextPrefix(run, index) - localX);
            return leftDistance < rightDistance ? index - 1 : index;
        }

        /// <summary>
        /// Measures with the run's own typeface and size, so the result agrees with what Render
        /// draws for that role.
        /// </summary>
        private double MeasureTextPrefix(StyledRun run, int characterCount)
        {
            characterCount = Math.Clamp(characterCount, 0, run.Text.Length);
            if (characterCount == 0)
            {
                return 0;
            }

            var formatted = new FormattedText(
                run.Text.Substring(0, characterCount),
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                GetTypeface(run.Role),
                GetFontSize(run.Role),
                GetBrush(run.Role));

            return formatted.WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// True only when the ordered start is strictly before the end; equal positions after a
        /// plain click do not count.
        /// </summary>
        public bool HasSelection => TryGetNormalizedSelection(out var start, out var end) && CompareTextPositions(start, end) < 0;

        /// <summary>
        /// Orders anchor and end and clamps both to current lines. Selection survives rewrapping on
        /// resize or zoom, so stored positions may point past the new lines.
        /// </summary>
        private bool TryGetNormalizedSelection(out TextPosition start, out TextPosition end)
        {
            start = default;
            end = default;
            if (_selectionAnchor is not { } anchor || _selectionEnd is not { } selectionEnd || _wrappedLines.Length == 0)
            {
                return false;
            }

            var normalizedAnchor = ClampTextPosition(anchor);
            var normalizedEnd = ClampTextPosition(selectionEnd);
            if (CompareTextPositions(normalizedAnchor, normalizedEnd) <= 0)
            {
                start = normalizedAnchor;
                end = normalizedEnd;
            }
            else
            {
                start = normalizedEnd;
                end = normalizedAnchor;
            }

            return CompareTextPositions(start, end) < 0;
        }

        private TextPosition ClampTextPosition(TextPosition position)
        {
            if (_wrappedLines.Length == 0)
            {
                return new TextPosition(0, 0);
            }

            var lineIndex = Math.Clamp(position.LineIndex, 0, _wrappedLines.Length - 1);
            var characterIndex = Math.Clamp(position.CharIndex, 0, _wrappedLines[lineIndex].Text.Length);
            return new TextPosition(lineIndex, characterIndex);
        }

        /// <summary>
        /// Orders positions by line first, then by character.
        /// </summary>
        private static int CompareTextPositions(TextPosition first, TextPosition second)
        {
            var lineComparison = first.LineIndex.CompareTo(second.LineIndex);
            return lineComparison == 0 ? first.CharIndex.CompareTo(second.CharIndex) : lineComparison;
        }

        /// <summary>
        /// Also resets the drag flags so that a content change in the middle of a drag leaves no
        /// pending selection.
        /// </summary>
        private void ClearSelection()
        {
            _selectionAnchor = null;
            _selectionEnd = null;
            _isSelecting = false;
            _selectionMoved = false;
        }

        /// <summary>
        /// Selects from the start of the first display line to the end of the last one; returns
        /// false when there is no content.
        /// </summary>
        public bool SelectAllText()
        {
            if (_wrappedLines.Length == 0)
            {
                ClearSelection();
                return false;
            }

            _selectionAnchor = new TextPosition(0, 0);
            _selectionEnd = new TextPosition(_wrappedLines.Length - 1, _wrappedLines[^1].Text.Length);
            InvalidateVisual();
            return true;
        }

        /// <summary>
        /// Returns false when nothing is selected or the control is not in a window. The clipboard
        /// task is not awaited, so true means the copy was started.
        /// </summary>
        public bool CopySelectionToClipboard()
        {
            var text = GetSelectedText();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                return false;
            }

            _ = clipboard.SetTextAsync(text);
            return true;
        }

        /// <summary>
        /// Joins the selected part of each display line with Environment.NewLine. Wrapped pieces of
        /// one source line come out as separate lines, and empty lines in the range are kept as
        /// blank lines.
        /// </summary>
        private string GetSelectedText()
        {
            if (!TryGetNormalizedSelection(out var start, out var end))
            {
                return "";
            }

            var parts = new List<string>();
            for (var lineIndex = start.LineIndex; lineIndex <= end.LineIndex; lineIndex++)
            {
                var line = _wrappedLines[lineIndex];
                var selectionStart = lineIndex == start.LineIndex ? start.CharIndex : 0;
                var selectionEnd = lineIndex == end.LineIndex ? end.CharIndex : line.Text.Length;
                selectionStart = Math.Clamp(selectionStart, 0, line.Text.Length);
                selectionEnd = Math.Clamp(selectionEnd, 0, line.Text.Length);
                if (selectionEnd >= selectionStart)
                {
                    // Image runs are placeholder characters in Text; these are removed so that
                    // copied text holds only real characters.
                    parts.Add(RemoveImagePlaceholders(line.Text.Substring(selectionStart, selectionEnd - selectionStart)));
                }
            }

            return string.Join(Environment.NewLine, parts);
        }

        private static string RemoveImagePlaceholders(string text)
        {
            return (text ?? "").Replace("\uFFFC", "");
        }

        private static double Distance(Point first, Point second)
        {
            var dx = first.X - second.X;
            var dy = first.Y - second.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Only SetText can leave the source empty, since both HTML parsers return at least one
        /// line. After wrapping, anchors are rebuilt because their line indexes change.
        /// </summary>
        private void RewrapLines()
        {
            if (_sourceLines.Length == 0)
            {
                _wrappedLines = Array.Empty<StyledLine>();
                return;
            }

            var maxCharacters = EstimateCharactersPerLine();
            var wrapped = new List<StyledLine>(_sourceLines.Length);
            foreach (var sourceLine in _sourceLines)
            {
                WrapSourceLine(sourceLine, maxCharacters, wrapped);
            }

            _wrappedLines = wrapped.ToArray();
            RebuildAnchorLines();
            // Keeps the top line in range when a wider layout or smaller zoom produces fewer
            // display lines.
            if (_firstVisibleLine >= _wrappedLines.Length)
            {
                _firstVisibleLine = Math.Max(0, _wrappedLines.Length - 1);
            }
        }

        /// <summary>
        /// The first display line with a given id wins, and later duplicates are skipped.
        /// </summary>
        private void RebuildAnchorLines()
        {
            _anchorLines.Clear();
            for (var lineIndex = 0; lineIndex < _wrappedLines.Length; lineIndex++)
            {
                var anchorId = _wrappedLines[lineIndex].AnchorId;
                if (string.IsNullOrWhiteSpace(anchorId) || _anchorLines.ContainsKey(anchorId))
                {
                    continue;
                }

                _anchorLines[anchorId] = lineIndex;
            }
        }

        /// <summary>
        /// Estimates how many average characters fit on one line from an assumed glyph width, not
        /// from measured text, so a wrapped line can run slightly past or stop short of the real
        /// edge. Example: at a layout width of 800 and zoom 100, the usable width is 800 - 20 - 16
        /// = 764 and the average width is max(4.2, 14.5 * 0.46 = 6.67). That gives floor(764 /
        /// 6.67) = 114 characters. The result is never below 8. A wide East Asian character is
        /// about a full font size wide and counts as WideCharacterWidth of them.
        /// </summary>
        private int EstimateCharactersPerLine()
        {
            var availableWidth = Math.Max(40, _layoutWidth - ContentLeft - 16);
            var averageCharacterWidth = Math.Max(4.2, _fontSize * 0.46);
            return Math.Max(8, (int)Math.Floor(availableWidth / averageCharacterWidth));
        }

        /// <summary>
        /// Splits one source line into display lines at most maxCharacters average characters
        /// wide, a wide character counting as WideCharacterWidth. Break points come from
        /// FindWrapPosition, and whitespace at each break is dropped. An empty source line is kept
        /// as it is, so blank spacer lines and their height scale survive wrapping.
        /// </summary>
        private static void WrapSourceLine(StyledLine sourceLine, int maxCharacters, List<StyledLine> wrapped)
        {
            var text = sourceLine.Text;
            if (string.IsNullOrEmpty(text))
            {
                wrapped.Add(sourceLine);
                return;
            }

            var offset = 0;
            // Loops while the rest of the line does not fit, cutting one display line per pass;
            // fitting counts characters, not width units.
            while (CountFittingCharacters(text, offset, maxCharacters) is var fitting && fitting < text.Length - offset)
            {
                var remainingText = text.Substring(offset);
                var wrapPosition = FindWrapPosition(remainingText, fitting);
                // FindWrapPosition can return 0 when the only break character is a space at index
                // 0. Falling back to a hard cut at the fitting characters guarantees the offset
                // advances and the loop ends.
                if (wrapPosition <= 0)
                {
                    wrapPosition = Math.Min(fitting, remainingText.Length);
                }

                var segmentStart = offset;
                var segmentLength = Math.Min(wrapPosition, text.Length - segmentStart);
                // Only trailing whitespace is trimmed here, so the first piece keeps its
                // indentation; later pieces already start past the skipped whitespace.
                TrimSegment(text, ref segmentStart, ref segmentLength, false, true);
                wrapped.Add(sourceLine.Slice(segmentStart, segmentLength));

                // Moves past the cut, then skips whitespace so that the next display line does not
                // start with the break space.
                offset += Math.Min(wrapPosition, text.Length - offset);
                while (offset < text.Length && char.IsWhiteSpace(text[offset]))
                {
                    offset++;
                }

                if (offset >= text.Length)
                {
                    return;
                }
            }

            var lastSegmentStart = offset;
            var lastSegmentLength = text.Length - lastSegmentStart;
            // The last segment is trimmed at the start only, and only after a break: a line that
            // fits keeps its indentation and anchor, like a first segment. The source line was
            // already trimmed at the end when it was added.
            TrimSegment(text, ref lastSegmentStart, ref lastSegmentLength, offset > 0, false);
            wrapped.Add(sourceLine.Slice(lastSegmentStart, lastSegmentLength));
        }

        /// <summary>
        /// Prefers a space among the last 40 positions up to the limit and breaks before it.
        /// Failing that, it breaks after a path or word separator anywhere before the limit, and
        /// otherwise cuts hard at the limit.
        /// </summary>
        private static int FindWrapPosition(string text, int maxCharacters)
        {
            var limit = Math.Min(maxCharacters, text.Length);
            var searchStart = Math.Max(0, limit - 40);

            // Checks index limit itself as well, so a space right after a full line is used. For
            // "alpha beta gamma" with a limit of 12, the space at 10 is found and the first piece
            // is "alpha beta".
            for (var i = limit; i >= searchStart; i--)
            {
                if (i < text.Length && char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }

            // For "abc/defghij" with a limit of 6 there are no spaces, so the slash at 3 gives a
            // break at 4: "abc/" and then "defghij".
            for (var i = limit; i >= 0; i--)
            {
                if (i < text.Length && IsPreferredHardBreakCharacter(text[i]))
                {
                    return i + 1;
                }
            }

            return limit;
        }

        /// <summary>
        /// Width of a wide East Asian character in average characters: a full font size against
        /// the 0.46 of a font size that EstimateCharactersPerLine assumes.
        /// </summary>
        private const double WideCharacterWidth = 1 / 0.46;

        /// <summary>
        /// Counts the characters from start that fit in maxWidth average characters.
        /// </summary>
        private static int CountFittingCharacters(string text, int start, int maxWidth)
        {
            double width = 0;
            for (var i = start; i < text.Length; i++)
            {
                width += IsWideCharacter(text[i]) ? WideCharacterWidth : 1;
                if (width > maxWidth)
                {
                    // Returns the count before the character that overflowed. With a maxWidth of
                    // 10, four wide characters reach about 8.70 and a fifth would reach 10.87, so
                    // 4 is returned.
                    return i - start;
                }
            }

            return text.Length - start;
        }

        /// <summary>
        /// Hangul, CJK punctuation, kana, ideographs, Yi and full-width forms.
        /// </summary>
        private static bool IsWideCharacter(char value)
        {
            return (value >= '\u1100' && value <= '\u115F') || (value >= '\u2E80' && value <= '\uA4CF')
                || (value >= '\uAC00' && value <= '\uD7A3') || (value >= '\uF900' && value <= '\uFAFF')
                || (value >= '\uFE30' && value <= '\uFE4F') || (value >= '\uFF00' && value <= '\uFF60')
                || (value >= '\uFFE0' && value <= '\uFFE6');
        }

        /// <summary>
        /// Path separators, hyphens, underscores and dots are good places to cut long paths and
        /// names; the break goes after the character, so it stays on the upper line.
        /// </summary>
        private static bool IsPreferredHardBreakCharacter(char value)
        {
            return value == '/' || value == '\\' || value == '-' || value == '_' || value == '.';
        }

        /// <summary>
        /// Adjusts start and length in place, and never past the text or below zero length.
        /// </summary>
        private static void TrimSegment(string text, ref int start, ref int length, bool trimStart, bool trimEnd)
        {
            if (trimStart)
            {
                while (length > 0 && start < text.Length && char.IsWhiteSpace(text[start]))
                {
                    start++;
                    length--;
                }
            }

            if (trimEnd)
            {
                while (length > 0 && start + length - 1 < text.Length && char.IsWhiteSpace(text[start + length - 1]))
                {
                    length--;
                }
            }
        }

        /// <summary>
        /// Names, headings, bold text, bold links, major TOC entries and buttons are bold; all
        /// other roles use the normal Arial face.
        /// </summary>
        private Typeface GetTypeface(TextRole role)
        {
            return role is TextRole.FileName or TextRole.Heading2 or TextRole.Heading3 or TextRole.Bold or TextRole.LinkBold or TextRole.HelpTocMajor or TextRole.Button
                ? _boldTypeface
                : _normalTypeface;
        }

        /// <summary>
        /// Headings scale from the body size: at zoom 100, Heading2 is 14.5 * 1.35 = 19.575 and
        /// Heading3 is 16.24.
        /// </summary>
        private double GetFontSize(TextRole role)
        {
            return role switch
            {
                TextRole.Path => _pathFontSize,
                TextRole.Heading2 => _fontSize * 1.35,
                TextRole.Heading3 => _fontSize * 1.12,
                _ => _fontSize
            };
        }

        /// <summary>
        /// Unlisted roles, including the image roles, fall back to black; heading and TOC brushes
        /// are created on each call.
        /// </summary>
        private static IBrush GetBrush(TextRole role)
        {
            return role switch
            {
                TextRole.Path => PathBrush,
                TextRole.Heading2 => new SolidColorBrush(Color.Parse("#275794")),
                TextRole.Heading3 => new SolidColorBrush(Color.Parse("#5E82AF")),
                TextRole.Outlined or TextRole.Fragment => OutlinedBrush,
                TextRole.Link or TextRole.LinkBold or TextRole.Button => LinkBrush,
                TextRole.HelpToc or TextRole.HelpTocMajor => new SolidColorBrush(Color.Parse("#275794")),
                TextRole.SearchWord => SearchWordBrush,
                _ => NormalBrush
            };
        }

        /// <summary>
        /// Builds the same formatted text as Render, for width measuring only.
        /// </summary>
        private FormattedText MeasureTextRun(StyledRun run)
        {
            return new FormattedText(
                run.Text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                GetTypeface(run.Role),
                GetFontSize(run.Role),
                GetBrush(run.Role));
        }

        /// <summary>
        /// The four roles whose runs are one placeholder character with an image source instead of
        /// text.
        /// </summary>
        private static bool IsImageRole(TextRole role)
        {
            return role == TextRole.FileIcon || role == TextRole.FragmentIcon || role == TextRole.MessageIcon || role == TextRole.HelpImage;
        }

        /// <summary>
        /// FileIcon and any other image role not listed go to the file icon drawer, which has its
        /// own drawn fallback.
        /// </summary>
        private double DrawImageRun(DrawingContext context, StyledRun run, Point position)
        {
            return run.Role switch
            {
                TextRole.FragmentIcon => DrawFragmentIcon(context, run, position),
                TextRole.MessageIcon => DrawMessageIcon(context, run, position),
                TextRole.HelpImage => DrawHelpImage(context, run, position),
                _ => DrawFileIcon(context, run, position)
            };
        }

        /// <summary>
        /// The horizontal step that every hit test uses. It has to equal what Render moves x by for
        /// the same run, including the extra 21 for buttons.
        /// </summary>
        private double GetRunAdvance(StyledRun run)
        {
            if (IsImageRole(run.Role))
            {
                return GetImageRunAdvance(run);
            }

            var advance = MeasureTextRun(run).WidthIncludingTrailingWhitespace;
            return run.Role == TextRole.Button ? advance + 21 : advance;
        }

        /// <summary>
        /// Draws the icon bitmap if it loads, otherwise a labelled box. The returned advance must
        /// equal GetFileIconAdvance for the same source.
        /// </summary>
        private double DrawFileIcon(DrawingContext context, StyledRun run, Point position)
        {
            var iconBitmap = GetBitmap(run.IconSource);
            if (iconBitmap is null)
            {
                return DrawFallbackFileIcon(context, run.IconKind, position);
            }

            // At zoom 100: 14.5 + 3 = 17.5, within 14 and 21.5 - 3 = 18.5, so 17.5. The centering
            // offset (21.5 - 17.5 - 5) / 2 is negative, so the icon is drawn at the text top.
            var iconSize = Math.Clamp(_fontSize + 3, 14, Math.Max(14, _lineHeight - 3));
            var rect = new Rect(position.X, position.Y + Math.Max(0, (_lineHeight - iconSize - 5) / 2), iconSize, iconSize);
            context.DrawImage(iconBitmap, rect);
            return iconSize + 7;
        }

        private double DrawHelpImage(DrawingContext context, StyledRun run, Point position)
        {
            var bitmap = GetBitmap(run.IconSource);
            var imageSize = GetHelpImageDisplaySize(bitmap);
            var rect = new Rect(position.X, position.Y + 7, imageSize.Width, imageSize.Height);
            if (bitmap is not null)
            {
                context.DrawImage(bitmap, rect);
                context.DrawRectangle(null, HelpImageBorderPen, rect.Deflate(0.5));
            }
            else
            {
                context.DrawRectangle(ButtonBackgroundBrush, ButtonBorderPen, rect, 2, 2);
            }

            return imageSize.Width;
        }

        private double DrawFragmentIcon(DrawingContext context, StyledRun run, Point position)
        {
            var iconBitmap = GetBitmap(run.IconSource);
            if (iconBitmap is null)
            {
                return DrawFallbackFragmentIcon(context, position);
            }

            // At zoom 100 the width is 14.5 * 0.86 ≈ 12.47, within 10 to 14. The height rounds
            // 9.35 to 9, and the advance is about 17.47.
            var iconWidth = Math.Clamp(_fontSize * 0.86, 10, 14);
            var iconHeight = Math.Round(iconWidth * 0.75);
            var rect = new Rect(position.X, position.Y + Math.Max(0, (_lineHeight - iconHeight - 5) / 2), iconWidth, iconHeight);
            context.DrawImage(iconBitmap, rect);
            return iconWidth + 5;
        }

        /// <summary>
        /// Without a bitmap, a filled triangle pointing right is drawn with the same size and
        /// advance as the bitmap would have.
        /// </summary>
        private double DrawFallbackFragmentIcon(DrawingContext context, Point position)
        {
            var iconWidth = Math.Clamp(_fontSize * 0.86, 10, 14);
            var iconHeight = Math.Round(iconWidth * 0.75);
            var top = position.Y + Math.Max(0, (_lineHeight - iconHeight - 5) / 2);
            var geometry = new StreamGeometry();
            using (var streamContext = geometry.Open())
            {
                streamContext.BeginFigure(new Point(position.X, top), true);
                streamContext.LineTo(new Point(position.X + iconWidth, top + iconHeight / 2));
                streamContext.LineTo(new Point(position.X, top + iconHeight));
                streamContext.EndFigure(true);
            }

            context.DrawGeometry(OutlinedBrush, null, geometry);
            return iconWidth + 5;
        }

        private double DrawMessageIcon(DrawingContext context, StyledRun run, Point position)
        {
            var iconBitmap = GetBitmap(run.IconSource);
            // At zoom 100: 14.5 + 1.5 = 16, within 14 to 18, giving an advance of 23. A missing
            // bitmap draws an empty box of the same size.
            var iconSize = Math.Clamp(_fontSize + 1.5, 14, 18);
            var rect = new Rect(position.X, position.Y + Math.Max(0, (_lineHeight - iconSize - 5) / 2), iconSize, iconSize);
            if (iconBitmap is not null)
            {
                context.DrawImage(iconBitmap, rect);
            }
            else
            {
                context.DrawRectangle(ButtonBackgroundBrush, ButtonBorderPen, rect, 2, 2);
            }

            return iconSize + 7;
        }

        /// <summary>
        /// A rounded box 1.75 times as wide as it is tall, with a 4 pixel accent stripe and a type
        /// label. At zoom 100 it is 31 by 17.5, with an advance of 38.
        /// </summary>
        private double DrawFallbackFileIcon(DrawingContext context, FileIconKind iconKind, Point position)
        {
            var height = Math.Clamp(_fontSize + 3, 14, Math.Max(14, _lineHeight - 3));
            var width = Math.Round(height * 1.75);
            var top = position.Y + Math.Max(0, (_lineHeight - height - 5) / 2);
            var rect = new Rect(position.X, top, width, height);
            var accentRect = new Rect(rect.X, rect.Y, 4, rect.Height);

            context.DrawRectangle(FileIconBackgroundBrush, FileIconBorderPen, rect, 2, 2);
            context.FillRectangle(GetFileIconAccentBrush(iconKind), accentRect);

            var label = GetFileIconLabel(iconKind);
            var formatted = new FormattedText(
                label,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                _boldTypeface,
                Math.Max(6.5, height * 0.42),
                GetFileIconAccentBrush(iconKind));
            // The label is centered in the box to the right of the stripe, starting 6 pixels in;
            // its font is 0.42 of the box height but never below 6.5.
            var textX = rect.X + 6 + Math.Max(0, (rect.Width - 7 - formatted.Width) / 2);
            var textY = rect.Y + Math.Max(0, (rect.Height - formatted.Height) / 2);
            context.DrawText(formatted, new Point(textX, textY));

            return width + 7;
        }

        /// <summary>
        /// Must give the same widths as the draw methods above; GetLinkAtPoint, the caret lookup
        /// and GetXForCharacterIndex rely on this.
        /// </summary>
        private double GetImageRunAdvance(StyledRun run)
        {
            return run.Role switch
            {
                TextRole.FragmentIcon => GetFragmentIconAdvance(),
                TextRole.MessageIcon => Math.Clamp(_fontSize + 1.5, 14, 18) + 7,
                TextRole.HelpImage => GetHelpImageDisplaySize(GetBitmap(run.IconSource)).Width,
                _ => GetFileIconAdvance(run)
            };
        }

        /// <summary>
        /// Scales down to fit the layout width less margins and never scales up. With a layout
        /// width of 800 the limit is 752, so a 1000 by 500 image shows at 752 by 376. Without a
        /// bitmap the box is at most 320 wide and 120 high.
        /// </summary>
        private Size GetHelpImageDisplaySize(Bitmap? bitmap)
        {
            var maxWidth = Math.Max(80, _layoutWidth - ContentLeft - 28);
            if (bitmap is null)
            {
                return new Size(Math.Min(maxWidth, 320), 120);
            }

            var originalWidth = Math.Max(1, bitmap.Size.Width);
            var originalHeight = Math.Max(1, bitmap.Size.Height);
            var scale = Math.Min(1, maxWidth / originalWidth);
            return new Size(Math.Round(originalWidth * scale), Math.Round(originalHeight * scale));
        }

        /// <summary>
        /// The advance depends on whether the icon bitmap loads, which matches the two drawing
        /// branches of DrawFileIcon.
        /// </summary>
        private double GetFileIconAdvance(StyledRun run)
        {
            if (GetBitmap(run.IconSource) is not null)
            {
                var imageHeight = Math.Clamp(_fontSize + 3, 14, Math.Max(14, _lineHeight - 3));
                return imageHeight + 7;
            }

            return GetFallbackFileIconAdvance();
        }

        private double GetFragmentIconAdvance()
        {
            return Math.Clamp(_fontSize * 0.86, 10, 14) + 5;
        }

        private double GetFallbackFileIconAdvance()
        {
            var height = Math.Clamp(_fontSize + 3, 14, Math.Max(14, _lineHeight - 3));
            return Math.Round(height * 1.75) + 7;
        }

        /// <summary>
        /// Failed loads are cached as null, so a bad source is decoded once and not retried on each
        /// paint or hit test.
        /// </summary>
        private Bitmap? GetBitmap(string? source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return null;
            }

            if (_imageCache.TryGetValue(source, out var cachedBitmap))
            {
                return cachedBitmap;
            }

            var bitmap = TryCreateBitmap(source);
            _imageCache[source] = bitmap;
            return bitmap;
        }

        /// <summary>
        /// Accepts an avares asset URI, a data URL or bare base64. Any exception during parsing or
        /// decoding gives null, and the callers then draw a fallback.
        /// </summary>
        private static Bitmap? TryCreateBitmap(string source)
        {
            try
            {
                var value = source.Trim();
                if (value.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                {
                    var uri = new Uri(value);
                    using var stream = AssetLoader.Open(uri);
                    return new Bitmap(stream);
                }

                // For a data URL, only the part after the first comma is decoded; any other value
                // is decoded as base64 as it is.
                var commaIndex = value.IndexOf(',');
                if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && commaIndex >= 0)
                {
                    value = value.Substring(commaIndex + 1);
                }

                var bytes = Convert.FromBase64String(value);
                using var memoryStream = new MemoryStream(bytes);
                return new Bitmap(memoryStream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Word-processor, spreadsheet and presentation kinds share one accent per group; unlisted
        /// kinds use a neutral color.
        /// </summary>
        private static IBrush GetFileIconAccentBrush(FileIconKind iconKind)
        {
            return iconKind switch
            {
                FileIconKind.Doc or FileIconKind.Docx or FileIconKind.Odt or FileIconKind.Wpd or FileIconKind.WpsWriter => new SolidColorBrush(Color.Parse("#2563A6")),
                FileIconKind.Xls or FileIconKind.Xlsx or FileIconKind.Ods or FileIconKind.WpsSpreadsheet => new SolidColorBrush(Color.Parse("#2D7D46")),
                FileIconKind.Ppt or FileIconKind.Pptx or FileIconKind.WpsPresentation => new SolidColorBrush(Color.Parse("#B4532A")),
                FileIconKind.Pdf => new SolidColorBrush(Color.Parse("#B83232")),
                FileIconKind.Ofd => new SolidColorBrush(Color.Parse("#C62828")),
                FileIconKind.Xmind => new SolidColorBrush(Color.Parse("#D35400")),
                FileIconKind.Cnki => new SolidColorBrush(Color.Parse("#00796B")),
                FileIconKind.Email => new SolidColorBrush(Color.Parse("#5F5AA2")),
                _ => new SolidColorBrush(Color.Parse("#5E6A76"))
            };
        }

        /// <summary>
        /// The text drawn inside the fallback icon; None and Text both show TXT.
        /// </summary>
        private static string GetFileIconLabel(FileIconKind iconKind)
        {
            return iconKind switch
            {
                FileIconKind.Doc => "DOC",
                FileIconKind.Docx => "DOCX",
                FileIconKind.Xls => "XLS",
                FileIconKind.Xlsx => "XLSX",
                FileIconKind.Ppt => "PPT",
                FileIconKind.Pptx => "PPTX",
                FileIconKind.Odt => "ODT",
                FileIconKind.Ods => "ODS",
                FileIconKind.Pdf => "PDF",
                FileIconKind.Wpd => "WPD",
                FileIconKind.Email => "MAIL",
                FileIconKind.WpsWriter => "WPS",
                FileIconKind.WpsSpreadsheet => "ET",
                FileIconKind.WpsPresentation => "DPS",
                FileIconKind.Ofd => "OFD",
                FileIconKind.Xmind => "XMIND",
                FileIconKind.Cnki => "CAJ",
                _ => "TXT"
            };
        }

        /// <summary>
        /// Static brushes and pens are shared by all instances; ButtonBorderPen reuses the link
        /// brush so that buttons match link text.
        /// </summary>
        private static readonly IBrush NormalBrush = Brushes.Black;
        private static readonly IBrush PathBrush = new SolidColorBrush(Color.Parse("#465978"));
        private static readonly IBrush OutlinedBrush = new SolidColorBrush(Color.Parse("#2C7A5C"));
        private static readonly IBrush LinkBrush = new SolidColorBrush(Color.Parse("#06722A"));
        private static readonly IBrush SearchWordBrush = Brushes.Red;
        private static readonly IBrush SelectionBrush = new SolidColorBrush(Color.Parse("#CFE3FF"));
        private static readonly IBrush FileIconBackgroundBrush = new SolidColorBrush(Color.Parse("#F8FAFC"));
        private static readonly IPen FileIconBorderPen = new Pen(new SolidColorBrush(Color.Parse("#AEB7C2")), 1);
        private static readonly IBrush ButtonBackgroundBrush = new SolidColorBrush(Color.Parse("#F2F6F3"));
        private static readonly IPen ButtonBorderPen = new Pen(LinkBrush, 1);
        private static readonly IPen HelpImageBorderPen = new Pen(new SolidColorBrush(Color.Parse("#9cbbd3")), 1);
        private static readonly IBrush SelectedResultBrush = new SolidColorBrush(Color.Parse("#EEF3F9"));
        private static readonly IBrush SelectedResultBarBrush = new SolidColorBrush(Color.Parse("#3C6989"));

        /// <summary>
        /// Regex-based parsing: head, script and style blocks are removed, then the markup is split
        /// into tag tokens and text tokens and processed with a stack of inherited styles.
        /// </summary>
        private static StyledLine[] ParseSearchResultsHtml(string html)
        {
            html = Regex.Replace(html ?? "", @"<\s*head[^>]*>.*?<\s*/\s*head\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<\s*(script|style)[^>]*>.*?<\s*/\s*\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);

            var lines = new List<StyledLine>();
            var currentRuns = new List<StyledRun>();
            var styles = new Stack<TextStyle>();
            // This base style is never popped, because every pop checks for more than one entry,
            // so Peek always has a style even with unbalanced closing tags.
            styles.Push(new TextStyle(TextRole.Normal, ""));

            // A token is either a whole tag or a run of text up to the next "<"; entities are
            // decoded in text tokens only.
            foreach (Match match in Regex.Matches(html, @"<[^>]+>|[^<]+", RegexOptions.Singleline))
            {
                var token = match.Value;
                if (token.StartsWith("<", StringComparison.Ordinal))
                {
                    ProcessTag(token, lines, currentRuns, styles);
                }
                else
                {
                    AddText(currentRuns, WebUtility.HtmlDecode(token), styles.Peek());
                }
            }

            // Flushes the last line without forcing, so trailing blank content adds no line; an
            // empty result still gives one blank line.
            AddLine(lines, currentRuns, false);
            return lines.Count == 0 ? new[] { StyledLine.Empty } : lines.ToArray();
        }

        /// <summary>
        /// Same tokenizing as search results, but with help tag rules and a pending anchor id that
        /// is handed to the next line added.
        /// </summary>
        private static StyledLine[] ParseHelpHtml(string html)
        {
            html = Regex.Replace(html ?? "", @"<\s*head[^>]*>.*?<\s*/\s*head\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<\s*(script|style)[^>]*>.*?<\s*/\s*\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);

            var lines = new List<StyledLine>();
            var currentRuns = new List<StyledRun>();
            var styles = new Stack<TextStyle>();
            styles.Push(new TextStyle(TextRole.Normal, ""));
            // Set by an opening tag's id and cleared by AddHelpLine once a line has taken it.
            var pendingAnchorId = "";

            foreach (Match match in Regex.Matches(html, @"<[^>]+>|[^<]+", RegexOptions.Singleline))
            {
                var token = match.Value;
                if (token.StartsWith("<", StringComparison.Ordinal))
                {
                    ProcessHelpTag(token, lines, currentRuns, styles, ref pendingAnchorId);
                }
                else
                {
                    AddText(currentRuns, WebUtility.HtmlDecode(token), styles.Peek());
                }
            }

            AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
            return lines.Count == 0 ? new[] { StyledLine.Empty } : lines.ToArray();
        }

        /// <summary>
        /// Help pages use their own tag rules. An id on any opening tag becomes the anchor of the
        /// next line. An a without href keeps the current style.
        /// Headings, list items and block tags start lines and add spacer lines of reduced height.
        /// TOC links each go on their own line.
        /// </summary>
        private static void ProcessHelpTag(string tag, List<StyledLine> lines, List<StyledRun> currentRuns, Stack<TextStyle> styles, ref string pendingAnchorId)
        {
            // The tag name and block tests use the lowercased tag, while the class and id are read
            // from the original tag text.
            var lower = tag.ToLowerInvariant();
            var tagName = ReadTagName(lower);
            var className = ReadClassName(tag);
            var isClosingTag = Regex.IsMatch(lower, @"^<\s*/");
            if (!isClosingTag)
            {
                var id = ReadId(tag);
                if (!string.IsNullOrWhiteSpace(id))
                {
                    // Text before a tag that starts a line is flushed first, so the new id goes
                    // to this element's line and not to the text before it.
                    if (Regex.IsMatch(lower, @"^<\s*(h2|h3|li|p|div|tr|table)\b"))
                    {
                        AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                    }

                    pendingAnchorId = id;
                }

                // Pushes a copy of the current style, so the matching </a> pops that copy and not
                // the enclosing bold or heading style.
                if (tagName == "a" && string.IsNullOrWhiteSpace(ReadHref(tag)))
                {
                    // Returns right away, so an a without href never counts as a TOC entry and
                    // never starts a line.
                    styles.Push(styles.Peek());
                    return;
                }
            }

            if (Regex.IsMatch(lower, @"^<\s*br\b"))
            {
                // With text pending, a br ends that line at normal height and adds nothing else;
                // with nothing pending it adds a spacer of 0.45 of a line. Either way it takes a
                // pending anchor.
                AddHelpLine(lines, currentRuns, true, ref pendingAnchorId, 0.45);
                return;
            }

            if (Regex.IsMatch(lower, @"^<\s*img\b"))
            {
                // An image is placed alone on its own line between flushes, followed by a spacer
                // of 0.4; an img without src adds nothing.
                var src = ReadSrc(tag);
                if (!string.IsNullOrWhiteSpace(src))
                {
                    AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                    AddImage(currentRuns, src, new TextStyle(TextRole.Normal, "", imageRole: ImageRole.HelpImage));
                    AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                    AddHelpLine(lines, currentRuns, true, ref pendingAnchorId, 0.4);
                }

                return;
            }

            // Void tags that carry no content are skipped without pushing a style.
            if (Regex.IsMatch(lower, @"^<\s*(meta|link|input)\b"))
            {
                return;
            }

            if (!isClosingTag && tagName is "h2" or "h3")
            {
                AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                // Scale is 0.3 at the very top and 0.8 elsewhere. Because this forced spacer takes
                // a pending id, an id on the heading anchors to the spacer just above the heading
                // text.
                AddHelpLine(lines, currentRuns, true, ref pendingAnchorId, lines.Count == 0 ? 0.3 : 0.8);
                styles.Push(new TextStyle(tagName == "h2" ? TextRole.Heading2 : TextRole.Heading3, ""));
                return;
            }

            if (!isClosingTag && tagName == "li")
            {
                AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                // The bullet uses the current style, and a copy is pushed so that the closing li
                // pops that copy.
                AddText(currentRuns, "• ", styles.Peek());
                styles.Push(styles.Peek());
                return;
            }

            // A closing block tag ends the current line; closing headings add a 0.75 spacer under
            // the heading.
            if (Regex.IsMatch(lower, @"^<\s*/(h2|h3|li|p|div|tr|table)\b"))
            {
                AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                if (tagName is "h2" or "h3")
                {
                    AddHelpLine(lines, currentRuns, true, ref pendingAnchorId, 0.75);
                }

                if (styles.Count > 1)
                {
                    styles.Pop();
                }

                return;
            }

            if (Regex.IsMatch(lower, @"^<\s*/(a|span|b|strong|em|i|u)\b"))
            {
                // A TOC link ends its line when it closes, so each TOC entry gets its own line.
                if (tagName == "a" && styles.Count > 1 && IsHelpTocRole(styles.Peek().Role))
                {
                    AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                }

                if (styles.Count > 1)
                {
                    styles.Pop();
                }

                return;
            }

            // Other closing tags are ignored without popping, which matches opening tags such as
            // ul that push nothing.
            if (lower.StartsWith("</", StringComparison.Ordinal))
            {
                return;
            }

            if (tagName == "a" && IsHelpTocClass(className))
            {
                AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
                // A major TOC entry gets a full blank line above it when the previous line has
                // text, so groups of entries are separated; toc-2 entries are indented with four
                // spaces instead.
                if (HasCssClass(className, "toc") && !HasCssClass(className, "toc-2") && lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1].Text))
                {
                    AddHelpLine(lines, currentRuns, true, ref pendingAnchorId);
                }

                if (HasCssClass(className, "toc-2"))
                {
                    currentRuns.Add(new StyledRun("    ", TextRole.Normal));
                }
            }

            // An opening p, div, tr or table starts a new line only when text is pending, so
            // nested blocks do not stack empty lines.
            if (Regex.IsMatch(lower, @"^<\s*(p|div|tr|table)\b") && currentRuns.Count > 0)
            {
                AddHelpLine(lines, currentRuns, false, ref pendingAnchorId);
            }

            if (tagName == "ul")
            {
                return;
            }

            // Every other opening tag pushes a style, to be popped by its closing block tag or
            // closing inline tag.
            styles.Push(ResolveHelpStyle(tag, styles.Peek()));
        }

        /// <summary>
        /// Help pages know fewer roles than search results: links, two TOC levels and bold. Inline
        /// tags inherit the enclosing href so that styled text inside a link stays part of it.
        /// </summary>
        private static TextStyle ResolveHelpStyle(string tag, TextStyle inheritedStyle)
        {
            var lower = tag.ToLowerInvariant();
            var className = ReadClassName(tag);
            var tagName = ReadTagName(lower);
            var href = tagName == "a"
                ? ReadHref(tag)
                : ShouldInheritHref(tagName) ? inheritedStyle.Href : "";

            if (tagName == "a")
            {
                // toc-2 is checked first, so an element that has both toc classes counts as the
                // minor level.
                if (HasCssClass(className, "toc-2"))
                {
                    return new TextStyle(TextRole.HelpToc, href);
                }

                if (HasCssClass(className, "toc"))
                {
                    return new TextStyle(TextRole.HelpTocMajor, href);
                }

                return new TextStyle(TextRole.Link, href);
            }

            // Bold inside a link keeps the link role and so stays clickable and link-colored.
            if (tagName is "b" or "strong" &&
                inheritedStyle.Role is not TextRole.Link and not TextRole.LinkBold)
            {
                return new TextStyle(TextRole.Bold, href);
            }

            return new TextStyle(inheritedStyle.Role, href, inheritedStyle.IconKind, inheritedStyle.ImageRole, inheritedStyle.BlockKind);
        }

        private static bool IsHelpTocClass(string className)
        {
            return HasCssClass(className, "toc") || HasCssClass(className, "toc-2");
        }

        private static bool IsHelpTocRole(TextRole role)
        {
            return role == TextRole.HelpToc || role == TextRole.HelpTocMajor;
        }

        /// <summary>
        /// A pending id is used up only when a line was actually added for it, either forced or a
        /// flushed line that now carries it; otherwise it waits for the next line.
        /// </summary>
        private static void AddHelpLine(List<StyledLine> lines, List<StyledRun> currentRuns, bool force, ref string pendingAnchorId, double heightScale = 1)
        {
            var anchorId = pendingAnchorId;
            AddLine(lines, currentRuns, force, heightScale, anchorId);
            if (!string.IsNullOrWhiteSpace(anchorId) && (force || (lines.Count > 0 && lines[^1].AnchorId == anchorId)))
            {
                pendingAnchorId = "";
            }
        }

        /// <summary>
        /// Search-result tag rules: br and closing tr, table or div end lines, closing td, p, body
        /// or html only add a space, and each other opening tag pushes a style.
        /// </summary>
        private static void ProcessTag(string tag, List<StyledLine> lines, List<StyledRun> currentRuns, Stack<TextStyle> styles)
        {
            var lower = tag.ToLowerInvariant();
            var className = ReadClassName(tag);
            if (Regex.IsMatch(lower, @"^<\s*br\b"))
            {
                // The break height depends on the line above: a quarter line after a path, a full
                // line after a fragment icon line, and half a line otherwise.
                AddLine(lines, currentRuns, true, GetBreakHeightScale(lines));
                return;
            }

            if (Regex.IsMatch(lower, @"^<\s*/(tr|table|div)\b"))
            {
                // Read before popping, so Peek is the closing div's own style, which has
                // BlockKind.Fragment when the div had the fragment class.
                var shouldAddFragmentSpacing = ReadTagName(lower) == "div" &&
                                               styles.Count > 1 &&
                                               styles.Peek().BlockKind == BlockKind.Fragment;
                AddLine(lines, currentRuns, false);
                if (shouldAddFragmentSpacing)
                {
                    // The flush above leaves no runs, so this forced call always adds a blank
                    // spacer of 0.35 below each fragment block.
                    AddLine(lines, currentRuns, true, 0.35);
                }

                if (styles.Count > 1)
                {
                    styles.Pop();
                }

                return;
            }

            if (Regex.IsMatch(lower, @"^<\s*/(td|p|body|html)\b"))
            {
                if (currentRuns.Count > 0)
                {
                    var topStyle = styles.Peek();
                    if (!IsImageRole(topStyle.Role))
                    {
                        // Cells and paragraphs flow on one line, separated by one space; no space
                        // follows an image, and AddText drops the space if one is already there.
                        AddText(currentRuns, " ", topStyle);
                    }
                }

                if (styles.Count > 1)
                {
                    styles.Pop();
                }

                return;
            }

            if (lower.StartsWith("</", StringComparison.Ordinal))
            {
                if (styles.Count > 1)
                {
                    styles.Pop();
                }

                return;
            }

            // A main div that opens before any content adds a 0.8 spacer at the top of the list.
            if (Regex.IsMatch(lower, @"^<\s*div\b") && HasCssClass(className, "main") && lines.Count == 0 && currentRuns.Count == 0)
            {
                AddLine(lines, currentRuns, true, 0.8);
            }

            if (Regex.IsMatch(lower, @"^<\s*img\b"))
            {
                // Images take the role implied by the current style's ImageRole, for example file
                // icons inside a file-icon element; img pushes no style.
                AddImage(currentRuns, ReadSrc(tag), styles.Peek());
                return;
            }

            if (Regex.IsMatch(lower, @"^<\s*(meta|link|input)\b"))
            {
                return;
            }

            // An opening row, table or div starts a new line only if text is pending.
            if (Regex.IsMatch(lower, @"^<\s*(tr|table|div)\b") && currentRuns.Count > 0)
            {
                AddLine(lines, currentRuns, false);
            }

            styles.Push(ResolveStyle(tag, styles.Peek()));
        }

        /// <summary>
        /// Class checks run in a fixed order and the first match wins, so a searched-word inside a
        /// button shows as a search word. Most branches copy BlockKind so fragment spacing still
        /// works on the closing div.
        /// </summary>
        private static TextStyle ResolveStyle(string tag, TextStyle inheritedStyle)
        {
            var lower = tag.ToLowerInvariant();
            var className = ReadClassName(tag);
            var tagName = ReadTagName(lower);
            var href = tagName == "a"
                ? ReadHref(tag)
                : ShouldInheritHref(tagName) ? inheritedStyle.Href : "";
            if (HasCssClass(className, "searched-word"))
            {
                return new TextStyle(TextRole.SearchWord, href, blockKind: inheritedStyle.BlockKind);
            }

            if (HasCssClass(className, "button"))
            {
                return new TextStyle(TextRole.Button, href, blockKind: inheritedStyle.BlockKind);
            }

            if (HasCssClass(className, "orange"))
            {
                return new TextStyle(TextRole.LinkBold, href, blockKind: inheritedStyle.BlockKind);
            }

            if (HasCssClass(className, "orange-normal"))
            {
                return new TextStyle(TextRole.Link, href, blockKind: inheritedStyle.BlockKind);
            }

            if (tagName is "b" or "strong")
            {
                if (inheritedStyle.Role is not TextRole.Link and not TextRole.LinkBold and not TextRole.Button)
                {
                    return new TextStyle(TextRole.Bold, href, blockKind: inheritedStyle.BlockKind);
                }

                return inheritedStyle;
            }

            // Fragment text is detected by substrings of the whole lowercased tag: the
            // selected-context-fragment class or either inline color value listed.
            if (lower.Contains("selected-context-fragment", StringComparison.Ordinal) ||
                lower.Contains("color:#008000", StringComparison.Ordinal) ||
                lower.Contains("color:green", StringComparison.Ordinal))
            {
                return new TextStyle(TextRole.Fragment, href, blockKind: inheritedStyle.BlockKind);
            }

            if (HasCssClass(className, "outlined"))
            {
                return new TextStyle(TextRole.Outlined, href, blockKind: inheritedStyle.BlockKind);
            }

            if (HasCssClass(className, "file_path_link") || HasCssClass(className, "file-path"))
            {
                return new TextStyle(TextRole.Path, href, blockKind: inheritedStyle.BlockKind);
            }

            if (HasCssClass(className, "file-icon"))
            {
                // A file-icon element sets ImageRole so that an img inside it draws as a file
                // icon, with the kind taken from the element's own href.
                return new TextStyle(TextRole.FileIcon, href, GetFileIconKindFromHref(href), ImageRole.FileIcon, inheritedStyle.BlockKind);
            }

            if (HasCssClass(className, "fragment") && tagName == "div")
            {
                // A fragment div keeps the inherited text role but marks its content for arrow
                // icons and for extra spacing when the div closes.
                return new TextStyle(inheritedStyle.Role, href, inheritedStyle.IconKind, ImageRole.FragmentArrow, BlockKind.Fragment);
            }

            if (lower.StartsWith("<a", StringComparison.Ordinal) && !HasCssClass(className, "fragment-link"))
            {
                // A link tag that matches none of the classes above and is not a fragment-link
                // shows as a bold file name.
                return new TextStyle(TextRole.FileName, href, blockKind: inheritedStyle.BlockKind);
            }

            return new TextStyle(inheritedStyle.Role, href, inheritedStyle.IconKind, inheritedStyle.ImageRole, inheritedStyle.BlockKind);
        }

        /// <summary>
        /// Inline formatting tags take the enclosing href so that text split into spans stays
        /// clickable; block tags start with no href.
        /// </summary>
        private static bool ShouldInheritHref(string tagName)
        {
            return tagName switch
            {
                "span" or "b" or "strong" or "i" or "em" or "u" => true,
                _ => false
            };
        }

        /// <summary>
        /// Returns the lowercase name for opening and closing tags, and an empty string for tokens
        /// such as comments that have no name after "&lt;".
        /// </summary>
        private static string ReadTagName(string lowerTag)
        {
            var match = Regex.Match(lowerTag, @"^<\s*/?\s*([a-z0-9]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>
        /// Reads the first class attribute in single or double quotes and lowercases it for the
        /// class checks.
        /// </summary>
        private static string ReadClassName(string tag)
        {
            var match = Regex.Match(tag, @"class\s*=\s*(['""])(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[2].Value.ToLowerInvariant() : "";
        }

        /// <summary>
        /// Compares whole class names separated by whitespace, so "toc-2" does not match "toc".
        /// </summary>
        private static bool HasCssClass(string className, string cssClass)
        {
            if (string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(cssClass))
            {
                return false;
            }

            return className
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(x => string.Equals(x, cssClass, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Takes the first quoted href attribute and decodes entities such as &amp;amp; so the
        /// value can be used as a link.
        /// </summary>
        private static string ReadHref(string tag)
        {
            var match = Regex.Match(tag, @"href\s*=\s*(['""])(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[2].Value) : "";
        }

        private static string ReadId(string tag)
        {
            var match = Regex.Match(tag, @"\bid\s*=\s*(['""])(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[2].Value) : "";
        }

        private static string ReadSrc(string tag)
        {
            var match = Regex.Match(tag, @"src\s*=\s*(['""])(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[2].Value) : "";
        }

        /// <summary>
        /// Only hrefs that TormeRaLink.TryParse accepts with the action "open" get an icon kind;
        /// the extension of the link target selects it.
        /// </summary>
        private static FileIconKind GetFileIconKindFromHref(string href)
        {
            if (!TormeRaLink.TryParse(href, out var link) || !string.Equals(link.Action, "open", StringComparison.OrdinalIgnoreCase))
            {
                return FileIconKind.None;
            }

            // The last extension is used, without its dot and in lowercase: "report.final.PDF"
            // gives "pdf". No extension gives None, and an unknown one gives Text.
            var extension = Path.GetExtension(link.Target).TrimStart('.').ToLowerInvariant();
            return extension switch
            {
                "doc" => FileIconKind.Doc,
                "wps" or "wpt" => FileIconKind.WpsWriter,
                "docx" => FileIconKind.Docx,
                "xls" => FileIconKind.Xls,
                "et" or "ett" => FileIconKind.WpsSpreadsheet,
                "xlsx" => FileIconKind.Xlsx,
                "ppt" => FileIconKind.Ppt,
                "dps" or "dpt" => FileIconKind.WpsPresentation,
                "ofd" => FileIconKind.Ofd,
                "xmind" => FileIconKind.Xmind,
                "caj" or "kdh" or "nh" => FileIconKind.Cnki,
                "pptx" => FileIconKind.Pptx,
                "odt" => FileIconKind.Odt,
                "ods" => FileIconKind.Ods,
                "pdf" => FileIconKind.Pdf,
                "wpd" => FileIconKind.Wpd,
                "eml" or "mbox" or "msg" => FileIconKind.Email,
                "" => FileIconKind.None,
                _ => FileIconKind.Text
            };
        }

        private static double GetBreakHeightScale(List<StyledLine> lines)
        {
            var previousLine = FindPreviousNonEmptyLine(lines);
            if (previousLine.ContainsRole(TextRole.Path))
            {
                return 0.25;
            }

            if (previousLine.ContainsRole(TextRole.FragmentIcon))
            {
                return 1.0;
            }

            return 0.5;
        }

        /// <summary>
        /// Skips blank and whitespace-only lines. A line that holds only an icon counts as
        /// non-empty, because its placeholder character is not whitespace.
        /// </summary>
        private static StyledLine FindPreviousNonEmptyLine(List<StyledLine> lines)
        {
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                if (!string.IsNullOrWhiteSpace(lines[i].Text))
                {
                    return lines[i];
                }
            }

            return StyledLine.Empty;
        }

        /// <summary>
        /// Collapses whitespace as HTML does and merges text into the previous run when role and
        /// href match. This keeps run counts low and lets a link be hit-tested as one run. Leading
        /// space is dropped at the start of a line. Text that is only whitespace is ignored, except
        /// one space between two pieces of text.
        /// </summary>
        private static void AddText(List<StyledRun> runs, string text, TextStyle style)
        {
            // Runs of whitespace, including newlines from the markup, become single spaces, so
            // "foo\n   bar" becomes "foo bar".
            text = Regex.Replace(text ?? "", @"\s+", " ");
            // Two highlighted words, for example, would otherwise run together.
            if (string.IsNullOrWhiteSpace(text) &&
                (text != " " || runs.Count == 0 || IsImageRole(runs[^1].Role) || runs[^1].Text.EndsWith(' ')))
            {
                return;
            }

            if (runs.Count == 0)
            {
                text = text.TrimStart();
            }

            if (runs.Count > 0 && runs[^1].Role == style.Role && runs[^1].Href == style.Href)
            {
                runs[^1] = runs[^1].Append(text);
                return;
            }

            runs.Add(new StyledRun(text, style.Role, style.Href));
        }

        /// <summary>
        /// Adds one placeholder character run that carries the source; its role is taken from the
        /// style's ImageRole and the href from the style, so clicking the image follows the link.
        /// </summary>
        private static void AddImage(List<StyledRun> runs, string? source, TextStyle style)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return;
            }

            var role = style.ImageRole switch
            {
                ImageRole.FragmentArrow => TextRole.FragmentIcon,
                ImageRole.FileIcon => TextRole.FileIcon,
                ImageRole.HelpImage => TextRole.HelpImage,
                _ => TextRole.MessageIcon
            };
            runs.Add(new StyledRun("\uFFFC", role, style.Href, style.IconKind, source));
        }

        /// <summary>
        /// The height scale is applied only to forced blank lines; a flushed line of text is always
        /// one line high and has its trailing whitespace trimmed.
        /// </summary>
        private static void AddLine(List<StyledLine> lines, List<StyledRun> currentRuns, bool force, double heightScale = 1, string anchorId = "")
        {
            if (currentRuns.Count == 0)
            {
                if (force)
                {
                    lines.Add(new StyledLine(Array.Empty<StyledRun>(), heightScale, anchorId));
                }

                return;
            }

            // The runs are copied into the new line before the list is cleared, so the caller can
            // keep reusing the same list.
            lines.Add(new StyledLine(currentRuns.ToArray(), anchorId: anchorId).TrimEnd());
            currentRuns.Clear();
        }

        /// <summary>
        /// Whitespace-only text gives no lines at all. CRLF and bare CR are both treated as line
        /// ends, and each line loses its trailing whitespace.
        /// </summary>
        private static string[] NormalizeLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Array.Empty<string>();
            }

            return text
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n')
                .Select(x => x.TrimEnd())
                .ToArray();
        }
    }
}
