using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TormeRa
{
    /// <summary>
    /// A search through the operating system's own file index (Spotlight on macOS) instead of the
    /// text TormeRa loaded.
    /// </summary>
    public interface IIndexedSearchProvider
    {
        string ProviderName { get; }

        bool IsAvailable { get; }

        Task<IReadOnlyList<IndexedSearchResult>> SearchAsync(IndexedSearchRequest request, CancellationToken cancellationToken);
    }
}
