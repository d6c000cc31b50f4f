using System.Collections.Generic;

namespace TormeRa
{
    /// <summary>
    /// The options of one search of the loaded files.
    /// </summary>
    public class SearchOptions
    {
        public bool CaseSensitive { get; set; }
        public bool MatchWord { get; set; }
        public bool ExactPhrase { get; set; }
        public bool SearchInFileNames { get; set; }
        /// <summary>0 relevance, 1 date (newest first), 2 file name: the order of the "order by" list.</summary>
        public int RankOrder { get; set; }
        /// <summary>Fragments kept per file.</summary>
        public int ResultsPerFile { get; set; } = 10;
        /// <summary>The free version read only part of the folder; the result page says so.</summary>
        public bool IsFreeVersionLimitReached { get; set; }
        public int ScalingLevel { get; set; } = 1;
        public FileEnumerationOptions FileEnumerationOptions { get; set; }
        /// <summary>Imported search terms, searched as a whole when the search uses them.</summary>
        public List<string> LoadedKeywords { get; set; } = new List<string>();
    }
}
