namespace ValsaTec;

/// <summary>
/// Optional capabilities for selectable text panels hosted by TormeRa.
/// </summary>
public interface ITormeRaSelectableTextPanel
{
    bool HasSelection { get; }

    /// <summary>
    /// Returns whether the copy happened, so callers can react when nothing was copied.
    /// </summary>
    bool CopySelectionToClipboard();

    bool SelectAllText();
}
