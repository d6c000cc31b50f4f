using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TormeRa.Cache;

/// <summary>
/// Keeps the extracted text of a folder between runs. A cache is an index file (&lt;key&gt;.txt)
/// and its shard files (&lt;key&gt;&lt;n in six digits&gt;.txt) in the cache directory, so a key of
/// digits gives file names of digits, which the program's Clear Recent Folders deletes. Files are
/// written under temporary names and moved into place, so a cache is never half-written; a
/// damaged, foreign or outdated cache loads as nothing.
/// </summary>
public class FolderCacheService
{
    public const int DefaultMaxFilesPerShard = 1000;
    public const int DefaultMaxCachedContentCharacters = 20971520;
    public const long DefaultMaxMemoryBufferedCacheBytes = 16L * 1024 * 1024;

    private readonly FolderCacheSerializer _serializer;

    public FolderCacheService(FolderCacheSerializer serializer)
    {
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
    }

    public string GetCacheFilePath(string cacheDirectory, string cacheKey)
    {
        return Path.Combine(cacheDirectory, cacheKey + ".txt");
    }

    private static string GetShardPath(string cacheDirectory, string cacheKey, int shard)
    {
        return Path.Combine(cacheDirectory, cacheKey + shard.ToString("D6", System.Globalization.CultureInfo.InvariantCulture) + ".txt");
    }

    /// <summary>
    /// Replaces the cache under this key with the given files. Returns the files and bytes
    /// written.
    /// </summary>
    public FolderCacheSaveResult Save(string cacheDirectory, string cacheKey, List<FileData> files, FolderCacheSaveOptions options)
    {
        options ??= new FolderCacheSaveOptions();
        files ??= new List<FileData>();
        Directory.CreateDirectory(cacheDirectory);
        Delete(cacheDirectory, cacheKey);

        int perShard = Math.Max(1, options.MaxFilesPerCacheShard);
        int bufferSize = (int)Math.Clamp(options.MaxMemoryBufferedCacheBytes, 4096, int.MaxValue);
        var shards = files.Where(f => f != null).Chunk(perShard).ToList();
        long totalBytes = 0;
        for (int i = 0; i < shards.Count; i++)
        {
            totalBytes += WriteAtomically(GetShardPath(cacheDirectory, cacheKey, i), bufferSize,
                stream => _serializer.WriteShard(stream, shards[i], options.MetadataOnly, options.MaxCachedContentCharacters));
        }

        int fileCount = shards.Sum(s => s.Length);
        totalBytes += WriteAtomically(GetCacheFilePath(cacheDirectory, cacheKey), 4096,
            stream => _serializer.WriteIndex(stream, fileCount, shards.Count));
        return new FolderCacheSaveResult { FileCount = fileCount, TotalBytes = totalBytes };
    }

    /// <summary>
    /// Loads the files saved under this key, or returns null when there is no cache or it fails
    /// any check of the options; it never throws for a bad cache.
    /// </summary>
    public List<FileData> LoadValidated(string cacheDirectory, string cacheKey, FolderCacheLoadOptions options)
    {
        options ??= new FolderCacheLoadOptions();
        try
        {
            var indexPath = GetCacheFilePath(cacheDirectory, cacheKey);
            if (!File.Exists(indexPath))
            {
                return null;
            }

            (int version, int fileCount, int shardCount) index;
            using (var stream = File.OpenRead(indexPath))
            {
                index = _serializer.ReadIndex(stream);
            }

            if (options.RequireCurrentVersion && index.version != FolderCacheSerializer.CurrentFormatVersion)
            {
                return null;
            }

            var shardPaths = Enumerable.Range(0, index.shardCount).Select(i => GetShardPath(cacheDirectory, cacheKey, i)).ToList();
            long totalBytes = new FileInfo(indexPath).Length + shardPaths.Sum(p => new FileInfo(p).Length);
            if (totalBytes > options.MaxCacheFileSizeBytes)
            {
                return null;
            }

            long textLimit = Math.Min(options.MaxFileContentLength, (long)Math.Max(1, options.MaxTextFileSizeMb) * 1024 * 1024);
            var files = new List<FileData>(index.fileCount);
            foreach (var shardPath in shardPaths)
            {
                using var stream = File.OpenRead(shardPath);
                files.AddRange(_serializer.ReadShard(stream, (int)Math.Min(int.MaxValue, textLimit)));
            }

            return files.Count == index.fileCount ? files : null;
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException
                                   || ex is ArgumentException || ex is FormatException)
        {
            return null;
        }
    }

    /// <summary>Removes the index and every shard saved under this key.</summary>
    public void Delete(string cacheDirectory, string cacheKey)
    {
        if (!Directory.Exists(cacheDirectory))
        {
            return;
        }

        File.Delete(GetCacheFilePath(cacheDirectory, cacheKey));
        // Shards are numbered from 0 without gaps.
        for (int shard = 0; File.Exists(GetShardPath(cacheDirectory, cacheKey, shard)); shard++)
        {
            File.Delete(GetShardPath(cacheDirectory, cacheKey, shard));
        }
    }

    private static long WriteAtomically(string path, int bufferSize, Action<Stream> write)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize))
        {
            write(stream);
        }

        File.Move(temporary, path, true);
        return new FileInfo(path).Length;
    }
}
