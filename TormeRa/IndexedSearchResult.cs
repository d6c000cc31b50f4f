/*
 * Holds one search hit: its path, display name, context text, numeric rank and an optional
 * modification time.
 */
using System;

namespace TormeRa
{
    public sealed class IndexedSearchResult
    {
        public string FilePath { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Context { get; set; } = "";
        public double Rank { get; set; }
        public DateTime? ModifiedTime { get; set; }
    }
}
