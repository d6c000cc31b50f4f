namespace TormeRa.Readers
{
    /// <summary>
    /// The real container of an Office-like file, as OfficeContainerDetector finds it.
    /// </summary>
    public enum OfficeContainerKind
    {
        Unknown,
        WordBinary,
        ExcelBinary,
        PowerPointBinary,
        EncryptedOpenXml,
        OtherCompoundFile,
        WordOpenXml,
        SpreadsheetOpenXml,
        PresentationOpenXml,
        OtherZip
    }
}
