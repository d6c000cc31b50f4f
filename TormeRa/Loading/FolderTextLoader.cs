/*
 * Reads the text of a list of files in parallel into FileData records, kept in path order, and
 * reports counts, limits hit and elapsed time in a FolderLoadResult. Load lists a folder through
 * FileEnumerator and LoadFiles takes the caller's list; both pass to LoadCore, which trims the
 * list to MaxFiles and the free-version limit and then calls ReadOne for each path. ReadOne
 * applies path and size limits, reuses earlier text when the modification time is unchanged, and
 * otherwise asks the registry for a reader. A memory check after each file can stop the loop, and
 * whatever was read by then is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TormeRa.Readers;

namespace TormeRa.Loading;

/// <summary>
/// Reads the text of a folder's files, or of a given list of files, with the registry's readers,
/// applying the limits of FolderLoadOptions.
/// </summary>
public class FolderTextLoader
{
    private readonly FileReaderRegistry _registry;
    private readonly Action<string, string> _logError;
    private readonly Action<string> _logMessage;

    public FolderTextLoader(FileReaderRegistry registry, Action<string, string> logError, Action<string> logMessage)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _logError = logError;
        _logMessage = logMessage;
    }

    /// <summary>Lists the folder's files of the selected types, then reads them.</summary>
    public FolderLoadResult Load(FolderLoadOptions options, IProgress<FolderLoadProgress> progress, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var filePaths = new FileEnumerator(_logError)
            .GetFilesList(options.FolderPath, options.MaxFiles, options.FileEnumerationOptions, out int maxFilesReached)
            ?? new List<string>();
        // The enumerator reports the cap as 1 in its out value; LoadCore also sets MaxFilesReached
        // when the list is longer than MaxFiles.
        return LoadCore(filePaths, maxFilesReached == 1, options, progress, cancellationToken, stopwatch);
    }

    /// <summary>Reads the given files; the caller has already filtered them.</summary>
    public FolderLoadResult LoadFiles(IReadOnlyList<string> filePaths, FolderLoadOptions options,
        IProgress<FolderLoadProgress> progress, CancellationToken cancellationToken)
    {
        return LoadCore(filePaths ?? Array.Empty<string>(), false, options, progress, cancellationToken, Stopwatch.StartNew());
    }

    private FolderLoadResult LoadCore(IReadOnlyList<string> filePaths, bool maxFilesReached, FolderLoadOptions options,
        IProgress<FolderLoadProgress> progress, CancellationToken cancellationToken, Stopwatch stopwatch)
    {
        var result = new FolderLoadResult();
        // The enumerator returns up to 110% of MaxFiles so that the cap can be told apart from a
        // folder that holds exactly MaxFiles files.
        var paths = filePaths.Take(Math.Max(0, options.MaxFiles)).ToList();
        // E.g. MaxFiles 1000 and 1100 paths keeps 1000 paths and sets the flag.
        result.MaxFilesReached = maxFilesReached || filePaths.Count > paths.Count;
        // Counted before the free-version cut, so TotalFiles can exceed the number of files read.
        result.TotalFiles = paths.Count;
        if (options.IsFreeVersion && paths.Count > options.FreeVersionFileLimit)
        {
            paths = paths.Take(Math.Max(0, options.FreeVersionFileLimit)).ToList();
            result.FreeVersionLimitReached = true;
        }

        // Maps previous files by path, ignoring case; for duplicate paths the first entry is kept,
        // and entries without a path are dropped.
        var previous = options.ReusePreviousFiles && options.PreviousFiles != null
            ? options.PreviousFiles.Where(f => f?.filePath != null)
                .GroupBy(f => f.filePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, FileData>(StringComparer.OrdinalIgnoreCase);

        // Each iteration writes only its own slot, so the files keep the paths' order without
        // locking. Slots for skipped, failed or unreached files stay null and are dropped at the
        // end.
        var loaded = new FileData[paths.Count];
        int processed = 0, percent = 0, errors = 0, reused = 0, truncated = 0;
        // The tracker's callbacks raise percent by one or set it to 100; reports inside the loop
        // cap it at 99, so only the final report shows 100.
        var tracker = new ProgressTracker(() => Interlocked.Increment(ref percent), () => percent = 100);
        tracker.Initialize(paths.Count);
        // A linked source lets the memory check stop the loop without cancelling the caller's
        // token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            Parallel.For(0, paths.Count, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, options.MaxDegreeOfParallelism),
                CancellationToken = stop.Token
            }, i =>
            {
                var path = paths[i];
                if (options.LogFileNames)
                {
                    _logMessage?.Invoke(path);
                }

                var outcome = ReadOne(path, options, previous, out loaded[i]);
                if (outcome == ReadOutcome.Error) Interlocked.Increment(ref errors);
                if (outcome == ReadOutcome.Reused) Interlocked.Increment(ref reused);
                if (outcome == ReadOutcome.Truncated) Interlocked.Increment(ref truncated);

                // GetTotalMemory(false) reads the heap estimate without forcing a collection.
                // Passing the limit flags the result and cancels the loop; iterations already
                // running still finish.
                if (GC.GetTotalMemory(false) > options.MaxMemoryBytes)
                {
                    result.StoppedByMemoryLimit = true;
                    stop.Cancel();
                }

                tracker.FileProcessed();
                progress?.Report(new FolderLoadProgress
                {
                    FilesProcessed = Interlocked.Increment(ref processed),
                    TotalFiles = result.TotalFiles,
                    Percent = Math.Min(99, Volatile.Read(ref percent)),
                    CurrentFilePath = path
                });
            });
        }
        catch (OperationCanceledException)
        {
            // Only the caller's token counts as a cancellation. A memory stop also lands here but
            // leaves Cancelled false, so StoppedByMemoryLimit names the reason.
            result.Cancelled = cancellationToken.IsCancellationRequested;
        }

        tracker.Complete();
        // The 100% report is sent only when the loop was not stopped.
        if (!result.Cancelled && !result.StoppedByMemoryLimit)
        {
            progress?.Report(new FolderLoadProgress { FilesProcessed = processed, TotalFiles = result.TotalFiles, Percent = 100 });
        }

        result.Files = loaded.Where(f => f != null).ToList();
        result.FilesProcessed = processed;
        result.ErrorCount = errors;
        result.ReusedFilesCount = reused;
        result.OutputLimitTruncatedCount = truncated;
        result.ElapsedTime = FormatElapsedTime(stopwatch.Elapsed);
        _logMessage?.Invoke($"Loaded {result.Files.Count} of {result.TotalFiles} files in {result.ElapsedTime} ({errors} errors, {reused} reused).");
        return result;
    }

    private enum ReadOutcome { Read, Reused, Truncated, Skipped, Error }

    private ReadOutcome ReadOne(string path, FolderLoadOptions options, Dictionary<string, FileData> previous, out FileData file)
    {
        file = null;
        try
        {
            // The path limits are checked first, so an over-long path is skipped before any file
            // access.
            if (path.Length > options.MaxFilePathLength
                || (Path.GetDirectoryName(path)?.Length ?? 0) > options.MaxDirectoryPathLength)
            {
                _logError?.Invoke(path, "The path is too long and the file was skipped.");
                return ReadOutcome.Skipped;
            }

            var info = new FileInfo(path);
            // The size check runs before the reuse check, so an oversized file is skipped even
            // when its earlier text is available.
            if (info.Length > MaxFileSizeBytes(path, options))
            {
                _logError?.Invoke(path, "The file is larger than the size limit and was skipped.");
                return ReadOutcome.Skipped;
            }

            var modified = info.LastWriteTime;
            // Reuse needs the same last write time and non-null earlier text, so metadata-only
            // cache entries are read again. A reused file keeps its earlier sourceId.
            if (previous.TryGetValue(path, out var earlier) && earlier.fileDateModified == modified && earlier.fileContent != null)
            {
                file = new FileData(path, earlier.fileContent, modified, earlier.sourceId);
                return ReadOutcome.Reused;
            }

            var reader = _registry.GetReader(path);
            if (reader == null)
            {
                _logError?.Invoke(path, "No reader for this file type.");
                return ReadOutcome.Skipped;
            }

            var text = reader.ReadText(path);
            // LegacyDocFileReader, for one, logs before returning null, so nothing is logged here;
            // the file counts as an error.
            if (text == null)
            {
                return ReadOutcome.Error;
            }

            // Truncated files are counted apart from Read; reused text is never cut again.
            var outcome = ReadOutcome.Read;
            if (text.Length > options.MaxExtractedTextLength)
            {
                text = text.Substring(0, options.MaxExtractedTextLength);
                outcome = ReadOutcome.Truncated;
            }

            file = new FileData(path, text, modified);
            return outcome;
        }
        catch (Exception ex)
        {
            _logError?.Invoke(path, ex.Message);
            return ReadOutcome.Error;
        }
    }

    private static long MaxFileSizeBytes(string path, FolderLoadOptions options)
    {
        int megabytes = options.MaxFileSizeMb;
        // E.g. MaxFileSizeMb 50 with both FileSizeLimits at 100 gives 100 MB for a .pdf and 50 MB
        // for any other file; without FileSizeLimits every file gets MaxFileSizeMb.
        if (options.FileSizeLimits != null)
        {
            megabytes = string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)
                ? options.FileSizeLimits.MaxPdfFileSizeMb
                : Math.Min(megabytes, options.FileSizeLimits.MaxDefaultFileSizeMb);
        }

        // Widened to long before multiplying, so large megabyte counts do not overflow int.
        return (long)megabytes * 1024 * 1024;
    }

    /// <summary>Total minutes and seconds ("65:00") from one minute on, seconds with one decimal
    /// below that ("4.3").</summary>
    private static string FormatElapsedTime(TimeSpan elapsed)
    {
        // E.g. 65 minutes gives "65:00", 90 seconds gives "01:30" and 4.26 seconds gives "4.3".
        return elapsed.TotalMinutes >= 1
            ? ((int)elapsed.TotalMinutes).ToString("00", CultureInfo.InvariantCulture) + elapsed.ToString(@"\:ss", CultureInfo.InvariantCulture)
            : elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
