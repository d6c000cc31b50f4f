/*
 * Carries the parameters of an indexed search: the folder, the text, a result cap defaulting to
 * 10000, the matching switches and the folders to exclude. The string and list defaults are empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace TormeRa
{
    public sealed class IndexedSearchRequest
    {
        public string FolderPath { get; set; } = "";
        public string SearchText { get; set; } = "";
        public int MaxResults { get; set; } = 10000;
        public bool CaseSensitive { get; set; }
        public bool MatchWord { get; set; }
        public bool ExactPhrase { get; set; }
        public bool SearchInFileNames { get; set; }
        public bool IncludeSubfolders { get; set; }
        public IReadOnlyList<string> ExcludedFolderPaths { get; set; } = Array.Empty<string>();
    }
}
