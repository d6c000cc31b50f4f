namespace TormeRa.Readers
{
    /// <summary>
    /// A reader that extracts the text of one kind of file. FileReaderRegistry hands CanRead the
    /// extension in lower case and without its dot ("pdf"). ReadText returns null when the file
    /// could not be read; the reader logs why.
    /// </summary>
    public interface IFileReader
    {
        bool CanRead(string fileExtension);

        string ReadText(string filePath);
    }
}
