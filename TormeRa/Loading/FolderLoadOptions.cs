using System;
using System.Collections.Generic;

namespace TormeRa.Loading;

/// <summary>
/// Opciones para la carga de archivos desde carpetas.
/// </summary>
public class FolderLoadOptions
{
    /// <summary>
    /// The folder to read from. It has no default, so it is null until set, as are
    /// FileEnumerationOptions, FileSizeLimits and PreviousFiles. The numeric limits below each
    /// carry their own default; MaxFiles and FreeVersionFileLimit both start at 50.
    /// </summary>
    public string FolderPath { get; set; }

    /// <summary>Máximo de archivos a cargar.</summary>
    public int MaxFiles { get; set; } = 50;

    /// <summary>Límite de archivos para la versión gratuita.</summary>
    public int FreeVersionFileLimit { get; set; } = 50;

    /// <summary>Es versión gratuita.</summary>
    public bool IsFreeVersion { get; set; } = true;

    /// <summary>Tamaño máximo por archivo en MB.</summary>
    public int MaxFileSizeMb { get; set; } = 100;

    /// <summary>Límite máximo de texto extraído en bytes.</summary>
    public int MaxExtractedTextLength { get; set; } = 20971520; // 20MB

    /// <summary>Límite de memoria en bytes.</summary>
    public long MaxMemoryBytes { get; set; } = 4294967296; // 4GB

    /// <summary>Longitud máxima de ruta de archivo.</summary>
    public int MaxFilePathLength { get; set; } = 259;

    /// <summary>Longitud máxima de ruta de directorio.</summary>
    public int MaxDirectoryPathLength { get; set; } = 247;

    /// <summary>Máximo paralelo.</summary>
    public int MaxDegreeOfParallelism { get; set; } =
        Math.Max(1, Math.Min(Environment.ProcessorCount, 8));

    /// <summary>Opciones de enumeración de archivos.</summary>
    public FileEnumerationOptions FileEnumerationOptions { get; set; }

    /// <summary>Límites de tamaño de archivo por categoría.</summary>
    public FileSizeLimitOptions FileSizeLimits { get; set; }

    /// <summary>
    /// Resultados previos para reutilizar datos sin volver a extraer texto cuando el archivo no cambió.
    /// </summary>
    public IReadOnlyList<FileData> PreviousFiles { get; set; }

    /// <summary>Permite reutilizar resultados de <see cref="PreviousFiles"/>.</summary>
    public bool ReusePreviousFiles { get; set; }

    /// <summary>Registra los nombres de archivo.</summary>
    public bool LogFileNames { get; set; }
}
