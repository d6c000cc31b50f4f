namespace TormeRa.Cache;

/// <summary>How a folder's extracted text is written to the cache.</summary>
public class FolderCacheSaveOptions
{
    /// <summary>Saves the file list without the text.</summary>
    public bool MetadataOnly { get; set; }

    /// <summary>Files per shard file; a folder of many files is split over several shards.</summary>
    public int MaxFilesPerCacheShard { get; set; } = FolderCacheService.DefaultMaxFilesPerShard;

    /// <summary>Text longer than this is cut before it is saved.</summary>
    public int MaxCachedContentCharacters { get; set; } = FolderCacheService.DefaultMaxCachedContentCharacters;

    /// <summary>Size of the write buffer held in memory per shard.</summary>
    public long MaxMemoryBufferedCacheBytes { get; set; } = FolderCacheService.DefaultMaxMemoryBufferedCacheBytes;
}

/// <summary>What a cache must satisfy to be loaded.</summary>
public class FolderCacheLoadOptions
{
    /// <summary>Refuses a cache written in another format version.</summary>
    public bool RequireCurrentVersion { get; set; } = true;

    /// <summary>A cache whose files add up to more bytes than this is refused.</summary>
    public long MaxCacheFileSizeBytes { get; set; } = 1073741824L;

    /// <summary>A cache holding a longer text for one file is refused.</summary>
    public int MaxFileContentLength { get; set; } = FolderCacheService.DefaultMaxCachedContentCharacters;

    /// <summary>The size limit for text files in MB; a cache holding a longer text is refused.</summary>
    public int MaxTextFileSizeMb { get; set; } = 100;
}

/// <summary>What a save wrote: the files and the bytes on disk (0 when nothing was written).</summary>
public class FolderCacheSaveResult
{
    public int FileCount { get; set; }

    public long TotalBytes { get; set; }
}
