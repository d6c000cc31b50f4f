/*
 * Runs the macOS Spotlight command-line tool to find files in a folder and turns each printed path
 * into a search result. SearchAsync starts mdfind scoped to the folder and reads its output line
 * by line, keeping a path only if the file exists, is within the requested scope and is outside
 * the excluded folders. The process is killed when the result limit is reached or when the search
 * is cancelled. An error is raised only when mdfind fails without producing any result.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TormeRa;

namespace ValsaTec;

public sealed class SpotlightIndexedSearchProvider : IIndexedSearchProvider
{
    private const string MdfindPath = "/usr/bin/mdfind";

    public string ProviderName => "Spotlight";

    /// <summary>
    /// Both macOS and the tool at its fixed path are required; otherwise SearchAsync returns an
    /// empty list rather than failing.
    /// </summary>
    public bool IsAvailable => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && File.Exists(MdfindPath);

    public async Task<IReadOnlyList<IndexedSearchResult>> SearchAsync(IndexedSearchRequest request, CancellationToken cancellationToken)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.FolderPath) || string.IsNullOrWhiteSpace(request.SearchText) || !IsAvailable)
            return Array.Empty<IndexedSearchResult>();

        var folderPath = Path.GetFullPath(request.FolderPath);
        var query = BuildQuery(request.SearchText, request.ExactPhrase);
        // A zero or negative limit falls back to 10000 results.
        var maxResults = request.MaxResults > 0 ? request.MaxResults : 10000;

        var startInfo = new ProcessStartInfo
        {
            FileName = MdfindPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Each argument is added separately, so spaces in the folder or the query reach mdfind
        // without shell quoting.
        startInfo.ArgumentList.Add("-onlyin");
        startInfo.ArgumentList.Add(folderPath);
        startInfo.ArgumentList.Add(query);

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Errors are read while the output is, so a full error pipe cannot block mdfind.
        var errorTask = process.StandardError.ReadToEndAsync();

        // Cancelling kills mdfind, which closes its output so the read loop can stop.
        using var cancellationRegistration = cancellationToken.Register(() => KillProcess(process));
        var results = new List<IndexedSearchResult>();
        while (!process.StandardOutput.EndOfStream)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var filePath = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                continue;
            // The direct-folder-only and exclusion rules are applied here to each path that mdfind
            // returns.
            if (!IsInRequestedScope(filePath, folderPath, request.IncludeSubfolders))
                continue;
            if (IsInExcludedFolder(filePath, request.ExcludedFolderPaths))
                continue;

            results.Add(new IndexedSearchResult
            {
                FilePath = filePath,
                DisplayName = Path.GetFileName(filePath),
                Rank = Math.Max(0, maxResults - results.Count),
                ModifiedTime = TryGetModifiedTime(filePath)
            });

            if (results.Count >= maxResults)
            {
                // Killing the process ends the search early, and any remaining output is not read.
                KillProcess(process);
                break;
            }
        }

        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // A nonzero exit still returns whatever was found, as after the kill above; only a failure
        // with nothing found throws, using mdfind's error text when there is any.
        if (process.ExitCode != 0 && results.Count == 0)
        {
            var error = await errorTask.ConfigureAwait(false);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "Spotlight search failed." : error.Trim());
        }

        return results;
    }

    /// <summary>
    /// For an exact phrase, the text is wrapped in double quotes with inner quotes escaped, so say
    /// "hi" becomes "say \"hi\"". Text already in quotes is passed unchanged.
    /// </summary>
    private static string BuildQuery(string searchText, bool exactPhrase)
    {
        var query = (searchText ?? string.Empty).Trim();
        if (!exactPhrase || query.Length == 0)
            return query;
        if (query.StartsWith("\"", StringComparison.Ordinal) && query.EndsWith("\"", StringComparison.Ordinal))
            return query;
        return "\"" + query.Replace("\"", "\\\"") + "\"";
    }

    private static bool IsInRequestedScope(string filePath, string folderPath, bool includeSubfolders)
    {
        var fullFilePath = Path.GetFullPath(filePath);
        var normalizedFolder = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The trailing separator stops a sibling such as /a/bc from matching folder /a/b. Case is
        // ignored, as on a default macOS volume, so /Users/me/docs matches /Users/me/Docs.
        if (!fullFilePath.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;
        if (includeSubfolders)
            return true;

        // Without subfolders, the file's parent must equal the folder. For folder /a/b, the file
        // /a/b/c/d.txt passes the prefix test, but its parent /a/b/c fails here.
        return string.Equals((Path.GetDirectoryName(fullFilePath) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), normalizedFolder, StringComparison.OrdinalIgnoreCase);
    }

    private static DateTime? TryGetModifiedTime(string filePath)
    {
        try
        {
            return File.GetLastWriteTime(filePath);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsInExcludedFolder(string filePath, IReadOnlyList<string>? excludedFolderPaths)
    {
        if (excludedFolderPaths is null || excludedFolderPaths.Count == 0)
            return false;

        var fullFilePath = Path.GetFullPath(filePath);
        foreach (var excluded in excludedFolderPaths.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            // Trailing separators are trimmed and one is added back, so /a/bc is not treated as
            // inside the excluded folder /a/b. This comparison is case-sensitive.
            var fullExcluded = Path.GetFullPath(excluded).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (fullFilePath.StartsWith(fullExcluded + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static void KillProcess(Process process)
    {
        try
        {
            if (process is not null && !process.HasExited)
                process.Kill();
        }
        catch
        {
        }
    }
}
