/*
 * Shows HTML through an HtmlRenderer HtmlPanel inside a ScrollViewer that scrolls only vertically.
 * Every change to Text or ZoomPercent rebuilds the rendered markup: legacy pipe links become
 * tormera links, a body font-size rule for the zoom is added, and the width is refitted. Progress
 * replaces the page with a generated bar, and link clicks are re-raised as this panel's own event.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TheArtOfDev.HtmlRenderer.Avalonia;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace ValsaTec;

public sealed class TormeRaHtmlRendererPanel : Border, ITormeRaHtmlPanel
{
    private readonly ScrollViewer _scrollViewer;
    private readonly HtmlPanel _htmlPanel;
    /// <summary>
    /// Holds the raw markup as set, before link rewriting and zoom CSS; the Text getter returns
    /// this, not the rendered string.
    /// </summary>
    private string _pendingHtml = "";
    private int _zoomPercent = 100;
    public event EventHandler<TormeRaWebViewLinkClickedEventArgs>? LinkClicked;

    public bool UsesNativeProgressOverlay => true;

    public TormeRaHtmlRendererPanel()
    {
        Background = Brushes.White;
        ClipToBounds = true;
        MinWidth = 200;
        MinHeight = 200;

        _htmlPanel = new HtmlPanel
        {
            Background = Brushes.White,
            IsContextMenuEnabled = true,
            IsSelectionEnabled = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            AvoidImagesLateLoading = false
        };

        _htmlPanel.LinkClicked += (_, e) =>
        {
            // Marking the click handled keeps HtmlRenderer from acting on the link itself, so only
            // LinkClicked subscribers respond.
            e.Event.Handled = true;
            LinkClicked?.Invoke(this, new TormeRaWebViewLinkClickedEventArgs(e.Event.Link));
        };

        // Horizontal scrolling is off, so text wraps only because UpdatePanelWidth sets the
        // HtmlPanel width explicitly.
        _scrollViewer = new ScrollViewer
        {
            Content = _htmlPanel,
            Background = Brushes.White,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        Child = _scrollViewer;
        SizeChanged += (_, _) => UpdatePanelWidth();
    }

    public string Text
    {
        get => _pendingHtml;
        set
        {
            _pendingHtml = value ?? "";
            ApplyHtml();
        }
    }

    public int ZoomPercent
    {
        get => _zoomPercent;
        set
        {
            // Zoom stays between 50 and 200 percent, so 300 becomes 200 and 10 becomes 50, and the
            // markup is rebuilt at the new size.
            _zoomPercent = Math.Clamp(value, 50, 200);
            ApplyHtml();
        }
    }

    public void ShowProgress(string message, int percent, string detail = "", bool isIndeterminate = false)
    {
        Text = BuildProgressHtml(message, percent, detail, isIndeterminate);
    }

    public void CompleteProgress(string message, string detail = "")
    {
        Text = BuildProgressHtml(message, 100, detail, false);
    }

    /// <summary>
    /// There is nothing to remove: progress is page content and is replaced by the next Text or
    /// progress call.
    /// </summary>
    public void HideProgress()
    {
    }

    public void ScrollToElement(string elementId)
    {
        if (string.IsNullOrWhiteSpace(elementId))
        {
            return;
        }

        // For any non-blank id the view only returns to the top; the id itself is not looked up.
        _scrollViewer.Offset = _scrollViewer.Offset.WithY(0);
    }

    private void ApplyHtml()
    {
        _htmlPanel.Text = PrepareHtml(_pendingHtml, _zoomPercent);
        UpdatePanelWidth();
    }

    private void UpdatePanelWidth()
    {
        // Width is 0 before the first layout pass, so nothing is set until the border has a real,
        // finite size.
        if (Bounds.Width > 0 && double.IsFinite(Bounds.Width))
        {
            // Subtracts 24 from the border width, with a floor of 200: an 800-wide border gives
            // 776, and a 150-wide one gives 200.
            _htmlPanel.Width = Math.Max(200, Bounds.Width - 24);
        }
    }

    private static string PrepareHtml(string html, int zoomPercent)
    {
        html = NormalizeLegacyLinks(html ?? "");

        var zoomCss = $"body{{font-size:{zoomPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)}%;}}";
        if (html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The style is inserted before every closing head tag, matched without regard to case,
            // for example zoom 125 adds body{font-size:125%;}.
            return Regex.Replace(html, "</head>", $"<style>{zoomCss}</style></head>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return $"<html><head><style>{zoomCss}</style></head><body>{html}</body></html>";
    }

    private static string NormalizeLegacyLinks(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return html;
        }

        // Matches href= and a quote, then the shortest text up to the same quote character, so
        // single- and double-quoted values both work; links that are not recognised stay exactly
        // as found.
        return Regex.Replace(html, "(href\\s*=\\s*)([\"'])(.*?)(\\2)", match =>
        {
            var prefix = match.Groups[1].Value;
            var quote = match.Groups[2].Value;
            var originalHref = match.Groups[3].Value;

            return TormeRaLink.TryConvertLegacyHref(originalHref, out var convertedHref)
                ? prefix + quote + convertedHref + quote
                : match.Value;
        }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string BuildProgressHtml(string message, int percent, string detail, bool isIndeterminate)
    {
        // A percent of 140 clamps to 100 and shows 100%; an indeterminate call fills the bar fully
        // and shows no percentage text.
        percent = Math.Clamp(percent, 0, 100);
        var barPercent = isIndeterminate ? 100 : percent;
        var percentText = isIndeterminate ? "" : percent + "%";

        return $@"
<div style='font-family:Arial, sans-serif; margin:30px 20px; color:#202124;'>
  <div style='font-size:14px; margin-bottom:14px;'>{WebUtility.HtmlEncode(message ?? "")}</div>
  <div style='width:350px; height:12px; background:#e1e7e5; border-radius:6px; overflow:hidden; display:inline-block; vertical-align:middle;'>
    <div style='width:{barPercent}%; height:12px; background:#2c7a5c;'></div>
  </div>
  <span style='font-size:12px; font-weight:bold; color:#2c7a5c; margin-left:8px;'>{percentText}</span>
  <div style='font-size:14px; margin-top:18px;'>{WebUtility.HtmlEncode(detail ?? "")}</div>
</div>";
    }
}
