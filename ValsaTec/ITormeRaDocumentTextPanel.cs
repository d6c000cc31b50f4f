namespace ValsaTec;

/// <summary>
/// Host-driven contract for HTML panels that render document text.
/// </summary>
public interface ITormeRaDocumentTextPanel
{
    /// <summary>
    /// Receives a complete HTML document from the host, which decides what document text goes in
    /// it.
    /// </summary>
    void ShowDocumentTextHtml(string html);
}
