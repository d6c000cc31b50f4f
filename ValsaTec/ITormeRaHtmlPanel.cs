using System;

namespace ValsaTec;

/// <summary>
/// Contrat minimal pour un panel HTML embarque dans TormeRa.
/// </summary>
public interface ITormeRaHtmlPanel
{
    string Text { get; set; }

    int ZoomPercent { get; set; }

    /// <summary>
    /// True when the panel draws its own progress overlay.
    /// </summary>
    bool UsesNativeProgressOverlay { get; }

    event EventHandler<TormeRaWebViewLinkClickedEventArgs>? LinkClicked;

    /// <summary>
    /// The percent value counts only when isIndeterminate is false, and the detail text is
    /// optional.
    /// </summary>
    void ShowProgress(string message, int percent, string detail = "", bool isIndeterminate = false);

    void CompleteProgress(string message, string detail = "");

    void HideProgress();

    void ScrollToElement(string elementId);
}
