/*
 * Holds an HtmlRenderer panel for pages and progress and two plain-text panels for search results
 * and help, and shows one at a time as the border's child. Flags track the shown view and route
 * selection, copying and scrolling to it. Zoom reaches all three panels, and child link clicks are
 * re-raised with this panel as sender.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace ValsaTec;

public sealed class TormeRaLinuxMainHtmlPanel : Border, ITormeRaHtmlPanel, ITormeRaSearchResultsPanel, ITormeRaHelpPanel, ITormeRaSelectableTextPanel
{
    private readonly TormeRaHtmlRendererPanel _htmlPanel = new();
    private readonly TormeRaPlainTextResultPanel _plainTextResultsPanel = new();
    private readonly TormeRaPlainTextResultPanel _helpPanel = new();
    private string _text = "";
    private int _zoomPercent = 100;
    /// <summary>
    /// At most one flag is true, and both false means the HTML panel is shown.
    /// </summary>
    private bool _showingSearchResults;
    private bool _showingHelp;

    public TormeRaLinuxMainHtmlPanel()
    {
        Background = Brushes.White;
        ClipToBounds = true;
        Child = _htmlPanel;
        _htmlPanel.LinkClicked += (_, e) => LinkClicked?.Invoke(this, e);
        _plainTextResultsPanel.LinkClicked += (_, e) => LinkClicked?.Invoke(this, e);
        _helpPanel.LinkClicked += (_, e) => LinkClicked?.Invoke(this, e);
    }

    public event EventHandler<TormeRaWebViewLinkClickedEventArgs>? LinkClicked;

    public bool UsesNativeProgressOverlay => _htmlPanel.UsesNativeProgressOverlay;

    /// <summary>
    /// The HTML view never reports a selection.
    /// </summary>
    public bool HasSelection => _showingSearchResults && _plainTextResultsPanel.HasSelection
        || _showingHelp && _helpPanel.HasSelection;

    public string Text
    {
        get => _text;
        set
        {
            // Assigning Text clears both flags and returns to the HTML view, whatever was shown
            // before.
            _showingSearchResults = false;
            _showingHelp = false;
            _text = value ?? "";
            Child = _htmlPanel;
            _htmlPanel.Text = _text;
        }
    }

    public int ZoomPercent
    {
        get => _zoomPercent;
        set
        {
            // Zoom is clamped here to 50–200, then passed on to all three panels, whether shown or
            // not.
            _zoomPercent = Math.Clamp(value, 50, 200);
            _htmlPanel.ZoomPercent = _zoomPercent;
            _plainTextResultsPanel.ZoomPercent = _zoomPercent;
            _helpPanel.ZoomPercent = _zoomPercent;
        }
    }

    public void ShowSearchResultsHtml(string html)
    {
        _showingSearchResults = true;
        _showingHelp = false;
        // The search results markup also becomes the Text getter's value.
        _text = html ?? "";
        Child = _plainTextResultsPanel;
        _plainTextResultsPanel.ZoomPercent = _zoomPercent;
        _plainTextResultsPanel.SetSearchResultsHtml(_text);
    }

    public void ShowHelpHtml(string html)
    {
        _showingSearchResults = false;
        _showingHelp = true;
        _text = html ?? "";
        Child = _helpPanel;
        _helpPanel.ZoomPercent = _zoomPercent;
        _helpPanel.SetHelpHtml(_text);
    }

    public void ShowProgress(string message, int percent, string detail = "", bool isIndeterminate = false)
    {
        // Progress always replaces search results or help with the HTML view.
        _showingSearchResults = false;
        _showingHelp = false;
        Child = _htmlPanel;
        _htmlPanel.ShowProgress(message, percent, detail, isIndeterminate);
    }

    public void CompleteProgress(string message, string detail = "")
    {
        _showingSearchResults = false;
        _showingHelp = false;
        Child = _htmlPanel;
        _htmlPanel.CompleteProgress(message, detail);
    }

    public void HideProgress()
    {
        // The view flags are left as they are.
        _htmlPanel.HideProgress();
    }

    public void ScrollToElement(string elementId)
    {
        if (_showingSearchResults)
        {
            // While search results are shown, scroll requests are ignored.
            return;
        }

        if (_showingHelp)
        {
            _helpPanel.ScrollToElement(elementId);
            return;
        }

        _htmlPanel.ScrollToElement(elementId);
    }

    /// <summary>
    /// Copy and select-all reach only the search results or help panels; on the HTML view they
    /// return false.
    /// </summary>
    public bool CopySelectionToClipboard()
    {
        if (_showingSearchResults)
        {
            return _plainTextResultsPanel.CopySelectionToClipboard();
        }

        return _showingHelp && _helpPanel.CopySelectionToClipboard();
    }

    public bool SelectAllText()
    {
        if (_showingSearchResults)
        {
            return _plainTextResultsPanel.SelectAllText();
        }

        return _showingHelp && _helpPanel.SelectAllText();
    }
}
