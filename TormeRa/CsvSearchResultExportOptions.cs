/*
 * Settings for CSV export of search results: a separator defaulting to a semicolon, quoting on by
 * default, column headers and word-matching switches.
 */
namespace TormeRa
{
    public sealed class CsvSearchResultExportOptions
    {
        public string   Separator { get; set; } = ";";
        public bool     UseQuotes { get; set; } = true;
        public string[] ColumnHeaders { get; set; }
        public string[] SearchWords { get; set; }
        public bool     CaseSensitive { get; set; }
        public bool     MatchWord { get; set; }
    }
}
