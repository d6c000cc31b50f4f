/*
 * Picks the HTML panel for the platform and role. On Linux the main results and context roles get
 * wrapper panels and other roles get the HtmlRenderer panel; elsewhere every role gets the web
 * view panel.
 */
using System;
using Avalonia.Controls;

namespace ValsaTec;

public static class TormeRaHtmlPanelFactory
{
    public static ITormeRaHtmlPanel Create(bool isMainResultsPanel = false, bool isContextPanel = false)
    {
        // If both flags are set on Linux, the main results panel wins because it is checked first.
        if (OperatingSystem.IsLinux() && isMainResultsPanel)
        {
            return new TormeRaLinuxMainHtmlPanel();
        }

        if (OperatingSystem.IsLinux() && isContextPanel)
        {
            return new TormeRaLinuxContextHtmlPanel();
        }

        return OperatingSystem.IsLinux()
            ? new TormeRaHtmlRendererPanel()
            : new TormeRaWebViewPanel();
    }

    public static Control AsControl(ITormeRaHtmlPanel panel)
    {
        return panel as Control
            ?? throw new InvalidOperationException("HTML panel implementations must also be Avalonia controls.");
    }
}
