namespace TormeRa.Loading;

/// <summary>
/// Información de progreso para callbacks.
/// </summary>
public class FolderLoadProgress
{
    public int FilesProcessed { get; set; }
    public int TotalFiles { get; set; }
    /// <summary>
    /// Percent is stored as given and is not derived here from FilesProcessed and TotalFiles.
    /// </summary>
    public int Percent { get; set; }
    public string CurrentFilePath { get; set; }
}
