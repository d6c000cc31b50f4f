/*
 * Shows HTML in a native web view hosted inside an Avalonia border by writing the HTML to a temp
 * file and navigating to that file. The web view is created later through a dispatcher post. On
 * macOS it waits until the host geometry is ready, and the attempt is dropped if the panel was
 * detached or re-attached in the meantime. Before writing, the HTML passes through legacy link
 * conversion, optional dark CSS and a bridge script. The bridge sends link clicks back as web
 * messages or navigations, which the handlers turn into LinkClicked events. Progress, zoom and
 * scroll requests are kept in fields and replayed as scripts once a navigation completes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ValsaTec
{
    public sealed class TormeRaWebViewPanel : Border, ITormeRaHtmlPanel, ITormeRaThemedHtmlPanel
    {
        /// <summary>
        /// Snapshot of the last progress call. It is kept so it can be replayed after a page load,
        /// or rebuilt into a new progress document when the theme changes.
        /// </summary>
        private readonly struct ProgressState
        {
            public string Message { get; }
            public string Detail { get; }
            public int Percent { get; }
            public bool IsIndeterminate { get; }

            public ProgressState(string message, string detail, int percent, bool isIndeterminate)
            {
                Message = message;
                Detail = detail;
                Percent = percent;
                IsIndeterminate = isIndeterminate;
            }
        }

        /// <summary>
        /// Null until InitializeWebView runs; script and navigation helpers return early while it
        /// is null.
        /// </summary>
        private NativeWebView? _webView;
        /// <summary>
        /// True while a creation post is queued, so repeated calls from layout, attach and SetHtml
        /// queue at most one.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// False from each Navigate until NavigationCompleted; progress updates, zoom and scrolling
        /// wait on it.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// True while the shown page is the progress document built here, so later progress calls
        /// update it by script instead of reloading.
        /// </summary>
        private bool _isProgressDocumentActive;
        private ProgressState? _pendingProgress;
        /// <summary>
        /// Last unprocessed HTML given to SetHtmlCore, progress documents included; Text returns it
        /// and theme changes reload it.
        /// </summary>
        private string _pendingHtml = "";
        private string _currentHtmlPath = "";
        /// <summary>
        /// Kept only so the file can be deleted right after navigation moves to the new one.
        /// </summary>
        private string _previousHtmlPath = "";
        /// <summary>
        /// Element id to scroll to after the next load; cleared once its script is sent.
        /// </summary>
        private string _pendingScrollElementId = "";
        private int _zoomPercent = 100;
        private bool _darkTheme;
        private static int _nextPanelId;
        /// <summary>
        /// Unique per instance through an atomic increment shared by all panels; used only in
        /// diagnostic lines.
        /// </summary>
        private readonly int _panelId = Interlocked.Increment(ref _nextPanelId);
        private bool _attached;
        /// <summary>
        /// Bumped on every attach and detach; a queued creation compares its captured copy against
        /// it to drop work from an earlier attachment.
        /// </summary>
        private int _attachmentVersion;
        /// <summary>
        /// Last geometry line written, so identical lines are not logged again on every layout
        /// pass.
        /// </summary>
        private string _lastGeometryDiagnostic = "";

        public TormeRaWebViewPanel()
        {
            Background = Brushes.White;
            ClipToBounds = true;
            MinWidth = 200;
            MinHeight = 200;
            SizeChanged += (_, _) => ResizeWebViewToHost();
            // On macOS, layout passes retry creation that IsMacHostReady refused earlier, and keep
            // the size in step; elsewhere only SizeChanged resizes.
            LayoutUpdated += (_, _) =>
            {
                if (OperatingSystem.IsMacOS())
                {
                    if (_webView == null)
                    {
                        EnsureWebViewAfterLayout();
                    }
                    else
                    {
                        ResizeWebViewToHost();
                    }
                }
            };
            // Bumping the version invalidates any queued creation, and clearing the flag lets the
            // next attach queue a new one.
            DetachedFromVisualTree += (_, _) =>
            {
                _attached = false;
                _attachmentVersion++;
                _isInitializing = false;
                MacWebViewStartupDiagnostics.Write($"Panel {_panelId}: detached");
                CleanupTempFiles();
            };
        }

        public event EventHandler<TormeRaWebViewLinkClickedEventArgs>? LinkClicked;
        /// <summary>
        /// Progress is drawn inside the page itself, not by a native overlay.
        /// </summary>
        public bool UsesNativeProgressOverlay => false;

        public string Text
        {
            get => _pendingHtml;
            // Null becomes an empty string, and going through SetHtml leaves progress mode.
            set => SetHtml(value ?? "");
        }

        public int ZoomPercent
        {
            get => _zoomPercent;
            set
            {
                // Clamped to 50..200, so 300 becomes 200. It takes effect at once only on a loaded
                // page, otherwise on the next NavigationCompleted.
                _zoomPercent = Math.Clamp(value, 50, 200);
                ApplyZoom();
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _attached = true;
            _attachmentVersion++;
            MacWebViewStartupDiagnostics.Write($"Panel {_panelId}: attached");
            // Creation is first tried on attach; on macOS it may be refused here until layout
            // yields valid geometry.
            EnsureWebViewAfterLayout();
        }

        public void SetHtml(string html)
        {
            // Leaving progress mode makes the next ShowProgress build a fresh progress document
            // rather than script into this page.
            _pendingProgress = null;
            _isProgressDocumentActive = false;
            SetHtmlCore(html);
        }

        public void SetDarkTheme(bool dark)
        {
            if (_darkTheme == dark)
            {
                return;
            }

            _darkTheme = dark;
            Background = dark
                ? TormeRaThemePalette.Brush(TormeRaThemePalette.DarkPanelBackground)
                : Brushes.White;

            // Theme colours are baked into the generated HTML, so the current page is regenerated
            // and reloaded: the progress page from its stored state, otherwise the last HTML.
            // Empty HTML with no progress is left as is.
            if (_isProgressDocumentActive && _pendingProgress.HasValue)
            {
                SetHtmlCore(BuildProgressDocument(_pendingProgress.Value));
            }
            else if (!_isProgressDocumentActive && !string.IsNullOrEmpty(_pendingHtml))
            {
                SetHtmlCore(_pendingHtml);
            }
        }

        private void SetHtmlCore(string html)
        {
            // Stored before any creation, so a deferred InitializeWebView picks it up.
            _pendingHtml = html ?? "";
            if (_webView == null)
            {
                EnsureWebViewAfterLayout();
            }
            else
            {
                LoadPendingHtml();
            }
        }

        private void EnsureWebViewAfterLayout()
        {
            if (_webView != null || _isInitializing)
            {
                return;
            }

            // On macOS the geometry is checked here and again inside the callback, since layout
            // can change while the post waits.
            if (OperatingSystem.IsMacOS() && !IsMacHostReady())
            {
                return;
            }

            _isInitializing = true;
            // Captured so the callback can tell whether the panel was detached or re-attached
            // before it ran.
            var attachmentVersion = _attachmentVersion;
            Dispatcher.UIThread.Post(() =>
            {
                // Returns without clearing _isInitializing, because after a detach and re-attach
                // that flag belongs to any creation queued by the newer attachment.
                if (OperatingSystem.IsMacOS() && attachmentVersion != _attachmentVersion)
                {
                    return;
                }
                _isInitializing = false;
                // The flag is already cleared, so a later layout pass can queue another attempt.
                if (OperatingSystem.IsMacOS() && !IsMacHostReady())
                {
                    return;
                }
                InitializeWebView();
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Reads the panel origin relative to its top level, its size and the render scaling, using
        /// NaN when there is no top level, and lets WebViewHostGeometry decide. A diagnostic line
        /// is written only when any of these values changes.
        /// </summary>
        private bool IsMacHostReady()
        {
            var topLevel = TopLevel.GetTopLevel(this);
            var point = topLevel != null ? this.TranslatePoint(new Point(0, 0), topLevel) : null;
            double x = point?.X ?? double.NaN;
            double y = point?.Y ?? double.NaN;
            double scale = topLevel?.RenderScaling ?? double.NaN;
            // Counts as visible only if both the panel and its top level are visible; having no
            // top level counts as not visible.
            var effectiveVisible = IsEffectivelyVisible && (topLevel?.IsVisible ?? false);
            var ready = WebViewHostGeometry.IsReady(_attached && topLevel != null, effectiveVisible, IsArrangeValid, x, y, Bounds.Width, Bounds.Height, scale);
            var diagnostic = FormattableString.Invariant($"Panel {_panelId}: ready={ready}; arranged={IsArrangeValid}; x={x}; y={y}; width={Bounds.Width}; height={Bounds.Height}; scale={scale}");
            if (diagnostic != _lastGeometryDiagnostic)
            {
                _lastGeometryDiagnostic = diagnostic;
                MacWebViewStartupDiagnostics.Write(diagnostic);
            }
            return ready;
        }

        private void InitializeWebView()
        {
            if (_webView != null)
            {
                return;
            }

            if (OperatingSystem.IsMacOS())
            {
                MacWebViewStartupDiagnostics.Write($"Panel {_panelId}: creating WebView; initFrameBytes={MacWebViewStartupDiagnostics.GetInitFrameSize()}");
            }

            // Pinned to the top-left and given an explicit size, which ResizeWebViewToHost keeps
            // matched to the host bounds.
            _webView = new NativeWebView
            {
                Width = GetFiniteHostWidth(),
                Height = GetFiniteHostHeight(),
                MinWidth = 200,
                MinHeight = 200,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };

            // The handlers take plain objects and read them by reflection, so they do not depend
            // on the concrete argument types.
            _webView.NavigationStarted += (_, e) => OnNavigationStarted(e);
            _webView.NavigationCompleted += (_, _) => OnNavigationCompleted();
            _webView.NewWindowRequested += (_, e) => OnNewWindowRequested(e);
            _webView.WebMessageReceived += (_, e) => OnWebMessageReceived(e);
            _webView.AdapterCreated += (_, _) => MacWebViewStartupDiagnostics.Write($"Panel {_panelId}: native adapter created");

            // Set as Child before resizing and loading, so the view is in the tree when it first
            // navigates.
            Child = _webView;
            MacWebViewStartupDiagnostics.Write($"Panel {_panelId}: child attached");
            ResizeWebViewToHost();
            // Loads whatever was queued before creation, possibly an empty string.
            LoadPendingHtml();
        }

        private void LoadPendingHtml()
        {
            if (_webView == null)
            {
                return;
            }

            // Each load writes a new uniquely named file; the old path is kept so it can be
            // deleted after Navigate moves away from it.
            _previousHtmlPath = _currentHtmlPath;
            _currentHtmlPath = Path.Combine(Path.GetTempPath(), "tormera-results-" + Guid.NewGuid().ToString("N") + ".html");
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(_currentHtmlPath, PrepareHtml(_pendingHtml), new UTF8Encoding(false));
            // Reset so that scripts wait for this file's NavigationCompleted.
            _isLoaded = false;
            _webView.Navigate(new Uri(_currentHtmlPath));
            DeleteTempFile(_previousHtmlPath);
        }

        /// <summary>
        /// Outside progress mode, or with no web view yet, it builds and loads the progress
        /// document, and NavigationCompleted then applies the stored state. While that page is
        /// still loading it only stores the state; otherwise it updates by script. For example, a
        /// percent of 150 is clamped to 100.
        /// </summary>
        public void ShowProgress(string message, int percent, string detail = "", bool isIndeterminate = false)
        {
            percent = Math.Clamp(percent, 0, 100);
            _pendingProgress = new ProgressState(message ?? "", detail ?? "", percent, isIndeterminate);
            if (_webView == null || !_isProgressDocumentActive)
            {
                _isProgressDocumentActive = true;
                SetHtmlCore(BuildProgressDocument(_pendingProgress.Value));
                return;
            }

            if (!_isLoaded)
            {
                return;
            }

            ApplyProgressState(_pendingProgress.Value);
        }

        /// <summary>
        /// Takes the same path as ShowProgress, with the percent fixed at 100 and the bar
        /// determinate.
        /// </summary>
        public void CompleteProgress(string message, string detail = "")
        {
            _pendingProgress = new ProgressState(message ?? "", detail ?? "", 100, false);
            if (_webView == null || !_isProgressDocumentActive)
            {
                _isProgressDocumentActive = true;
                SetHtmlCore(BuildProgressDocument(_pendingProgress.Value));
                return;
            }

            if (!_isLoaded)
            {
                return;
            }

            ApplyProgressState(_pendingProgress.Value);
        }

        /// <summary>
        /// Clearing the stored state stops later loads from showing progress again. Progress mode
        /// stays on, so a following ShowProgress updates this page by script.
        /// </summary>
        public void HideProgress()
        {
            _pendingProgress = null;
            InvokeScriptSafe("if(window.tormeRaSetProgressVisible){window.tormeRaSetProgressVisible(false);}");
        }

        /// <summary>
        /// Scrolls now if a page is loaded, otherwise after the next navigation; a blank id is
        /// stored but never scrolled to.
        /// </summary>
        public void ScrollToElement(string elementId)
        {
            _pendingScrollElementId = elementId ?? "";
            if (string.IsNullOrWhiteSpace(_pendingScrollElementId) || !_isLoaded)
            {
                return;
            }
            ScrollToPendingElement();
        }

        /// <summary>
        /// The URL comes from the first of Url, Uri and Location that exists and is non-null.
        /// Matching links are cancelled and raised as LinkClicked, while loads of the panel's own
        /// temp file pass.
        /// </summary>
        private void OnNavigationStarted(object eventArgs)
        {
            var href = ReadProperty(eventArgs, "Url") ?? ReadProperty(eventArgs, "Uri") ?? ReadProperty(eventArgs, "Location");
            if (!ShouldIntercept(href))
            {
                return;
            }

            CancelNavigation(eventArgs);
            LinkClicked?.Invoke(this, new TormeRaWebViewLinkClickedEventArgs(href));
        }

        private void OnNavigationCompleted()
        {
            _isLoaded = true;
            if (_pendingProgress.HasValue)
            {
                ApplyProgressState(_pendingProgress.Value);
            }
            ApplyZoom();
            ScrollToPendingElement();
        }

        /// <summary>
        /// Any new-window request that has a URL is cancelled and raised, with no ShouldIntercept
        /// filtering.
        /// </summary>
        private void OnNewWindowRequested(object eventArgs)
        {
            var href = ReadProperty(eventArgs, "Url") ?? ReadProperty(eventArgs, "Uri") ?? ReadProperty(eventArgs, "Location");
            if (string.IsNullOrWhiteSpace(href))
            {
                return;
            }

            CancelNavigation(eventArgs);
            LinkClicked?.Invoke(this, new TormeRaWebViewLinkClickedEventArgs(href));
        }

        /// <summary>
        /// The bridge sends JSON such as {"href":"open|x","text":"y"}, which raises "open|x". JSON
        /// without a non-empty href raises nothing, and text that is not JSON is raised whole as
        /// the href.
        /// </summary>
        private void OnWebMessageReceived(object eventArgs)
        {
            var body = ReadProperty(eventArgs, "Body") ?? ReadProperty(eventArgs, "Message") ?? ReadProperty(eventArgs, "Data") ?? ReadProperty(eventArgs, "Value");
            if (string.IsNullOrWhiteSpace(body))
            {
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("href", out var hrefElement))
                {
                    var href = hrefElement.GetString();
                    if (!string.IsNullOrWhiteSpace(href))
                    {
                        LinkClicked?.Invoke(this, new TormeRaWebViewLinkClickedEventArgs(href));
                    }
                }
            }
            catch (JsonException)
            {
                LinkClicked?.Invoke(this, new TormeRaWebViewLinkClickedEventArgs(body));
            }
        }

        /// <summary>
        /// Absolute URIs are intercepted only for the tormera, http, https and mailto schemes, so
        /// other file URIs and about:blank load normally. Text that is not an absolute URI, such as
        /// a pipe command like "open|a", is intercepted only if it contains '|'.
        /// </summary>
        private bool ShouldIntercept(string? href)
        {
            if (string.IsNullOrWhiteSpace(href))
            {
                return false;
            }

            if (Uri.TryCreate(href, UriKind.Absolute, out var uri))
            {
                if (uri.IsFile && string.Equals(uri.LocalPath, _currentHtmlPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return string.Equals(uri.Scheme, "tormera", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(uri.Scheme, "mailto", StringComparison.OrdinalIgnoreCase);
            }

            return href.Contains("|");
        }

        private void CancelNavigation(object eventArgs)
        {
            // The non-short-circuit | tries both properties. If neither is a writable bool, the
            // view is stopped on a later dispatcher pass instead.
            var handled = TrySetBoolProperty(eventArgs, "Cancel", true) | TrySetBoolProperty(eventArgs, "Handled", true);
            if (!handled)
            {
                Dispatcher.UIThread.Post(() => _webView?.Stop(), DispatcherPriority.Background);
            }
        }

        private void ResizeWebViewToHost()
        {
            if (_webView == null)
            {
                return;
            }

            // On macOS the size is left alone until the host geometry is valid.
            if (OperatingSystem.IsMacOS() && !IsMacHostReady())
            {
                return;
            }

            _webView.Width = GetFiniteHostWidth();
            _webView.Height = GetFiniteHostHeight();
        }

        /// <summary>
        /// Falls back to 1000 when the width is zero, NaN or infinite, as it can be before the
        /// first arrange.
        /// </summary>
        private double GetFiniteHostWidth()
        {
            var width = Bounds.Width;
            return double.IsFinite(width) && width > 0 ? width : 1000d;
        }

        /// <summary>
        /// Falls back to 700 in the same cases.
        /// </summary>
        private double GetFiniteHostHeight()
        {
            var height = Bounds.Height;
            return double.IsFinite(height) && height > 0 ? height : 700d;
        }

        private void CleanupTempFiles()
        {
            DeleteTempFile(_previousHtmlPath);
            DeleteTempFile(_currentHtmlPath);
            // Paths are cleared so later deletes do not act on stale names.
            _previousHtmlPath = "";
            _currentHtmlPath = "";
        }

        /// <summary>
        /// Errors are ignored, so a file that is still in use stays behind.
        /// </summary>
        private static void DeleteTempFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up a public instance property by name and returns its ToString; null when the
        /// property is missing or its value is null.
        /// </summary>
        private static string? ReadProperty(object value, string propertyName)
        {
            return value.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(value)?.ToString();
        }

        /// <summary>
        /// Sets only writable bool properties, and returns true when one was set.
        /// </summary>
        private static bool TrySetBoolProperty(object value, string propertyName, bool propertyValue)
        {
            var property = value.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite && property.PropertyType == typeof(bool))
            {
                property.SetValue(value, propertyValue);
                return true;
            }
            return false;
        }

        /// <summary>
        /// ToJson turns the strings into valid JS literals, and the percent uses the invariant
        /// culture. For example, ("Load","",40,false) becomes
        /// tormeRaUpdateProgress("Load","",40,false). The guard makes pages without the bridge
        /// ignore the call.
        /// </summary>
        private void ApplyProgressState(ProgressState state)
        {
            var js =
                "if(window.tormeRaUpdateProgress){window.tormeRaUpdateProgress(" +
                ToJson(state.Message) + "," +
                ToJson(state.Detail) + "," +
                state.Percent.ToString(CultureInfo.InvariantCulture) + "," +
                (state.IsIndeterminate ? "true" : "false") +
                ");}";
            InvokeScriptSafe(js);
        }

        private void ScrollToPendingElement()
        {
            var elementId = _pendingScrollElementId;
            if (string.IsNullOrWhiteSpace(elementId))
            {
                return;
            }
            // Cleared before the script runs, so each request scrolls at most once.
            _pendingScrollElementId = "";
            var js = "var el=document.getElementById(" + ToJson(elementId) + "); if(el){el.scrollIntoView({block:'start',inline:'nearest'});}";
            InvokeScriptSafe(js);
        }

        /// <summary>
        /// Script errors are swallowed and no result is returned.
        /// </summary>
        private void InvokeScriptSafe(string script)
        {
            if (_webView == null)
            {
                return;
            }

            try
            {
                _webView.InvokeScript(script);
            }
            catch
            {
            }
        }

        private void ApplyZoom()
        {
            if (!_isLoaded)
            {
                return;
            }

            // For example, 125 becomes "1.25" with the invariant culture, so the decimal point is
            // a dot, and it is set as the zoom of both html and body.
            var scale = _zoomPercent / 100d;
            var scaleText = scale.ToString(CultureInfo.InvariantCulture);
            var script = "document.documentElement.style.zoom=" + ToJson(scaleText) + ";document.body.style.zoom=" + ToJson(scaleText) + ";";
            InvokeScriptSafe(script);
        }

        /// <summary>
        /// Rewrites href values that TormeRaLink recognises, keeping the attribute prefix and quote
        /// style; empty input is returned unchanged.
        /// </summary>
        private static string NormalizeLegacyLinks(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Matches each href attribute, quoted with either ' or ". \2 requires the same closing
            // quote, and the lazy .*? stops at the first one. Values that TormeRaLink cannot
            // convert stay unchanged.
            return Regex.Replace(
                html,
                "(href\\s*=\\s*)([\"'])(.*?)(\\2)",
                match =>
                {
                    var display = match.Groups[3].Value;
                    var converted = TormeRaLink.TryConvertLegacyHref(display, out var normalized);
                    if (!converted)
                    {
                        return match.Value;
                    }
                    return match.Groups[1].Value + match.Groups[2].Value + normalized + match.Groups[2].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private string PrepareHtml(string html)
        {
            // Order matters. Both injectors insert before </head>, so the bridge script ends up
            // after the CSS. When there is no </head>, InjectThemeCss wraps the page, which gives
            // the script injector a </head> to use.
            return InjectTormeRaScript(InjectThemeCss(NormalizeLegacyLinks(html ?? "")));
        }

        private string InjectThemeCss(string html)
        {
            if (!_darkTheme)
            {
                return html;
            }

            var css = GetDarkThemeCss();
            if (html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Regex.Replace inserts the CSS before every </head> it finds, not only the first.
                return Regex.Replace(html, "</head>", css + "</head>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return "<!doctype html><html><head><meta charset='utf-8'>" + css + "</head><body>" + html + "</body></html>";
        }

        /// <summary>
        /// Unlike the CSS, the bridge is added in both themes, since the progress functions and
        /// link handling depend on it.
        /// </summary>
        private static string InjectTormeRaScript(string html)
        {
            var script = GetBridgeScript();
            if (html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Regex.Replace(html, "</head>", script + "</head>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return "<!doctype html><html><head><meta charset='utf-8'>" + script + "</head><body>" + html + "</body></html>";
        }

        private static string GetDarkThemeCss()
        {
            return TormeRaThemePalette.DarkWebViewCss;
        }

        /// <summary>
        /// Defines the progress functions and a capture-phase click listener. Links with the listed
        /// prefixes are prevented, marked, and sent as JSON through invokeCSharpAction when it
        /// exists, or else by setting location, which OnNavigationStarted intercepts. Fragment and
        /// javascript: links are left to the browser.
        /// </summary>
        private static string GetBridgeScript()
        {
            return "<script>\n(function(){\n  function sendHref(href, text){\n    var payload = JSON.stringify({ href: href || '', text: text || '' });\n    if (window.invokeCSharpAction) {\n      window.invokeCSharpAction(payload);\n    } else {\n      window.location.href = href;\n    }\n  }\n  window.tormeRaSetProgressVisible = function(visible) {\n    var progress = document.getElementById('tormera-progress');\n    if (progress) progress.style.display = visible ? 'block' : 'none';\n  };\n  window.tormeRaUpdateProgress = function(message, detail, percent, indeterminate) {\n    var progress = document.getElementById('tormera-progress');\n    if (!progress) return;\n    progress.style.display = 'block';\n    var messageEl = document.getElementById('tormera-progress-message');\n    var detailEl = document.getElementById('tormera-progress-detail');\n    var barEl = document.getElementById('tormera-progress-bar');\n    var percentEl = document.getElementById('tormera-progress-percent');\n    if (messageEl) messageEl.textContent = message || '';\n    if (detailEl) detailEl.textContent = detail || '';\n    if (barEl) {\n      barEl.style.width = Math.max(0, Math.min(100, percent || 0)) + '%';\n      barEl.className = indeterminate ? 'tormera-progress-bar indeterminate' : 'tormera-progress-bar';\n    }\n    if (percentEl) percentEl.textContent = indeterminate ? '' : (Math.round(percent || 0) + '%');\n  };\n  document.addEventListener('click', function(ev) {\n    var anchor = ev.target.closest ? ev.target.closest('a') : null;\n    if (!anchor) return;\n    var href = anchor.getAttribute('href') || '';\n    if (!href || href.charAt(0) === '#' || href.indexOf('javascript:') === 0) return;\n    if (href.indexOf('tormera://') === 0 || href.indexOf('open|') === 0 || href.indexOf('show|') === 0 || href.indexOf('reload|') === 0 || href.indexOf('browse|') === 0 || href.indexOf('help|') === 0 || href.indexOf('helpsection|') === 0 || href.indexOf('function|') === 0 || href.indexOf('http://') === 0 || href.indexOf('https://') === 0 || href.indexOf('mailto:') === 0) {\n      ev.preventDefault();\n      markSelectedResult(anchor);\n      sendHref(href, anchor.textContent || '');\n    }\n  }, true);\n  // Keeps the clicked result in the left panel marked, like the Windows version,\n  // so it stays visible which fragment is shown on the right.\n  function markSelectedResult(anchor) {\n    if (!anchor.classList || !anchor.classList.contains('fragment-link')) return;\n    var result = anchor.closest ? anchor.closest('div.fragment') : null;\n    if (!result) return;\n    var previous = document.querySelectorAll('div.fragment-selected');\n    for (var i = 0; i < previous.length; i++) previous[i].classList.remove('fragment-selected');\n    result.classList.add('fragment-selected');\n  }\n})();\n</script>";
        }

        private string BuildProgressDocument(ProgressState state)
        {
            // The background value carries a second declaration, so it becomes
            // "background:#1E1F2A;color:#F2F2F4" and also sets the text colour.
            var bg = _darkTheme ? "#1E1F2A;color:#F2F2F4" : "white;color:#333";
            var track = _darkTheme ? "#333746" : "#E1E7E5";
            var brand = _darkTheme ? "#44B987" : "#2C7A5C";
            var shimmer = _darkTheme ? "#333746" : "#DCE7E2";
            // The element ids here are the ones tormeRaUpdateProgress looks up. Renaming them on
            // either side breaks the updates without any error.
            return "<!doctype html><html><head><meta charset='utf-8'><style>\n" +
                   "body{margin:0;background:" + bg + ";font-family:Arial,sans-serif}\n" +
                   ".tormera-progress-wrap{padding:20px 30px;max-width:760px}\n" +
                   "#tormera-progress-message{font-size:14px;margin-bottom:15px}\n" +
                   "#tormera-progress-detail{font-size:14px;margin-top:18px;white-space:pre-line}\n" +
                   ".tormera-progress-line{display:flex;align-items:center;gap:8px}\n" +
                   ".tormera-progress-track{width:350px;height:12px;background:" + track + ";border-radius:8px;overflow:hidden}\n" +
                   ".tormera-progress-bar{height:12px;background:" + brand + ";width:0%;transition:width .15s linear}\n" +
                   ".tormera-progress-bar.indeterminate{width:100%;background:linear-gradient(90deg," + shimmer + "," + brand + "," + shimmer + ");background-size:200% 100%;animation:tormera-progress 1.1s linear infinite}\n" +
                   "#tormera-progress-percent{font-size:12px;font-weight:600;color:" + brand + ";min-width:40px}\n" +
                   "@keyframes tormera-progress{0%{background-position:200% 0}100%{background-position:-200% 0}}\n" +
                   "</style></head><body><div class='tormera-progress-wrap'><div id='tormera-progress'>\n" +
                   "<div id='tormera-progress-message'></div>\n" +
                   "<div class='tormera-progress-line'><div class='tormera-progress-track'><div id='tormera-progress-bar' class='tormera-progress-bar'></div></div><span id='tormera-progress-percent'></span></div>\n" +
                   "<div id='tormera-progress-detail'></div>\n" +
                   "</div></div></body></html>";
        }

        /// <summary>
        /// Returns a quoted JSON string that is usable as a JS string literal, with null treated as
        /// empty. For example, ab"c becomes "ab\"c", and the default encoder also escapes
        /// characters such as &lt;.
        /// </summary>
        private static string ToJson(string value)
        {
            return JsonSerializer.Serialize(value ?? "");
        }
    }
}
