using System;
using System.Collections.Generic;

namespace TormeRa.Loading;

/// <summary>
/// Resultado de la carga de archivos.
/// </summary>
public class FolderLoadResult
{
    /// <summary>
    /// Starts as an empty list, so Files stays non-null unless a caller assigns null.
    /// </summary>
    public List<FileData> Files { get; set; } = new List<FileData>();
    public int TotalFiles { get; set; }
    public int FilesProcessed { get; set; }
    /// <summary>
    /// The general file cap and the free edition cap are reported by separate flags.
    /// </summary>
    public bool MaxFilesReached { get; set; }
    public bool FreeVersionLimitReached { get; set; }
    /// <summary>
    /// Elapsed time is held as text, not as a TimeSpan.
    /// </summary>
    public string ElapsedTime { get; set; }
    public int ErrorCount { get; set; }

    /// <summary>Archivos reusados desde resultados previos sin relectura.</summary>
    public int ReusedFilesCount { get; set; }

    /// <summary>Obsoleto: los archivos con texto extraído grande se truncan en lugar de omitirse.</summary>
    [Obsolete("Oversized extracted text is now truncated instead of skipped.")]
    public int OutputLimitSkippedCount { get; set; }

    /// <summary>Archivos cuyo texto extraído fue truncado por el límite de salida.</summary>
    public int OutputLimitTruncatedCount { get; set; }

    /// <summary>Detenido por límite de memoria.</summary>
    public bool StoppedByMemoryLimit { get; set; }

    /// <summary>Cancelado por el usuario.</summary>
    public bool Cancelled { get; set; }
}
