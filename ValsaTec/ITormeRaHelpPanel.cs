namespace ValsaTec;

/// <summary>
/// Host-driven contract for HTML panels that render About/Help content.
/// </summary>
public interface ITormeRaHelpPanel
{
    /// <summary>
    /// The host passes finished About or Help HTML, and the panel only renders it.
    /// </summary>
    void ShowHelpHtml(string html);
}
