namespace ValsaTec;

/// <summary>
/// Host-driven contract for HTML panels that render full-text search results.
/// </summary>
public interface ITormeRaSearchResultsPanel
{
    /// <summary>
    /// The host builds the results HTML, and the panel only displays it.
    /// </summary>
    void ShowSearchResultsHtml(string html);
}
