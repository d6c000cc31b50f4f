namespace TormeRa.Loading;

/// <summary>
/// Size limits per kind of file, in MB. PDF files have their own limit; every other file uses
/// the default one.
/// </summary>
public class FileSizeLimitOptions
{
    public int MaxDefaultFileSizeMb { get; set; } = 100;

    public int MaxPdfFileSizeMb { get; set; } = 100;
}
