/*
 * Wraps three child panels behind one HTML panel interface and shows one at a time as the border's
 * child: an HtmlRenderer panel for ordinary pages and progress, and two plain-text panels for
 * document text and help. Two flags record which one is shown and route scrolling, selection and
 * copying to it. Zoom is pushed to all three, and their link clicks are re-raised with this panel
 * as sender.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace ValsaTec;

public sealed class TormeRaLinuxContextHtmlPanel : Border, ITormeRaHtmlPanel, ITormeRaDocumentTextPanel, ITormeRaHelpPanel, ITormeRaSelectableTextPanel
{
    private readonly TormeRaHtmlRendererPanel _htmlPanel = new();
    private readonly TormeRaPlainTextResultPanel _documentTextPanel = new();
    private readonly TormeRaPlainTextResultPanel _helpPanel = new();
    private string _text = "";
    private int _zoomPercent = 100;
    /// <summary>
    /// At most one of these flags is true, and both false means the HTML panel is showing.
    /// </summary>
    private bool _showingDocumentText;
    private bool _showingHelp;

    public TormeRaLinuxContextHtmlPanel()
    {
        Background = Brushes.White;
        ClipToBounds = true;
        Child = _htmlPanel;
        _htmlPanel.LinkClicked += (_, e) => LinkClicked?.Invoke(this, e);
        _documentTextPanel.LinkClicked += (_, e) => LinkClicked?.Invoke(this, e);
        _helpPanel.LinkClicked += (_, e) => LinkClicked?.Invoke(this, e);
    }

    public event EventHandler<TormeRaWebViewLinkClickedEventArgs>? LinkClicked;

    public bool UsesNativeProgressOverlay => _htmlPanel.UsesNativeProgressOverlay;

    /// <summary>
    /// Only the document text and help views have a selection; the HTML view always reports none.
    /// </summary>
    public bool HasSelection => _showingDocumentText && _documentTextPanel.HasSelection
        || _showingHelp && _helpPanel.HasSelection;

    public string Text
    {
        get => _text;
        set
        {
            // Setting Text always returns to the HTML view, even while document text or help is
            // shown.
            _showingDocumentText = false;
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
            // Zoom reaches the hidden panels too, so a later switch shows the same size.
            _zoomPercent = Math.Clamp(value, 50, 200);
            _htmlPanel.ZoomPercent = _zoomPercent;
            _documentTextPanel.ZoomPercent = _zoomPercent;
            _helpPanel.ZoomPercent = _zoomPercent;
        }
    }

    public void ShowDocumentTextHtml(string html)
    {
        _showingDocumentText = true;
        _showingHelp = false;
        // _text also holds this markup, so the Text getter returns whatever was last shown in any
        // view.
        _text = html ?? "";
        Child = _documentTextPanel;
        _documentTextPanel.ZoomPercent = _zoomPercent;
        _documentTextPanel.SetDocumentContextHtml(_text);
    }

    public void ShowHelpHtml(string html)
    {
        _showingDocumentText = false;
        _showingHelp = true;
        _text = html ?? "";
        Child = _helpPanel;
        _helpPanel.ZoomPercent = _zoomPercent;
        _helpPanel.SetHelpHtml(_text);
    }

    public void ShowProgress(string message, int percent, string detail = "", bool isIndeterminate = false)
    {
        _showingDocumentText = false;
        _showingHelp = false;
        Child = _htmlPanel;
        _htmlPanel.ShowProgress(message, percent, detail, isIndeterminate);
    }

    public void CompleteProgress(string message, string detail = "")
    {
        _showingDocumentText = false;
        _showingHelp = false;
        Child = _htmlPanel;
        _htmlPanel.CompleteProgress(message, detail);
    }

    /// <summary>
    /// The view flags are left unchanged.
    /// </summary>
    public void HideProgress()
    {
        _htmlPanel.HideProgress();
    }

    public void ScrollToElement(string elementId)
    {
        if (_showingDocumentText)
        {
            _documentTextPanel.ScrollToElement(elementId);
            return;
        }

        if (_showingHelp)
        {
            _helpPanel.ScrollToElement(elementId);
            return;
        }

        _htmlPanel.ScrollToElement(elementId);
    }

    public bool CopySelectionToClipboard()
    {
        if (_showingDocumentText)
        {
            return _documentTextPanel.CopySelectionToClipboard();
        }

        // While the HTML view is shown, copy and select-all do nothing and return false.
        return _showingHelp && _helpPanel.CopySelectionToClipboard();
    }

    public bool SelectAllText()
    {
        if (_showingDocumentText)
        {
            return _documentTextPanel.SelectAllText();
        }

        return _showingHelp && _helpPanel.SelectAllText();
    }
}
