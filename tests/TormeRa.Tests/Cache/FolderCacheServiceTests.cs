/*
 * Checks FolderCacheService with a FolderCacheSerializer. Save writes an index file at
 * GetCacheFilePath plus separate shard files beside it, and LoadValidated reads them back or
 * returns null when any check fails. Each test uses its own temporary folder, so counting the
 * files in that folder counts only the cache.
 */
using TormeRa.Cache;

namespace TormeRa.Tests.Cache;

public class FolderCacheServiceTests
{
    private readonly FolderCacheService _service = new(new FolderCacheSerializer());

    /// <summary>
    /// Paths /docs/fileN.txt with contents such as "text 0" or "old 3", and modification times one
    /// day apart.
    /// </summary>
    private static List<FileData> Files(int count, string prefix = "text") => Enumerable.Range(0, count)
        .Select(i => new FileData($"/docs/file{i}.txt", $"{prefix} {i}", new DateTime(2026, 1, 2, 3, 4, 5).AddDays(i)))
        .ToList();

    [Fact]
    public void SaveThenLoad_GivesTheSameFiles_AcrossShards()
    {
        using var folder = new TempFolder();
        var files = Files(5);

        // Five files with at most two per shard force the files to be split across several shards.
        // The compare below checks path, text, time and source id in their original order.
        var saved = _service.Save(folder.Path, "key1", files, new FolderCacheSaveOptions { MaxFilesPerCacheShard = 2 });
        var loaded = _service.LoadValidated(folder.Path, "key1", new FolderCacheLoadOptions());

        Assert.Equal(5, saved.FileCount);
        Assert.True(saved.TotalBytes > 0);
        Assert.Equal(files.Select(f => (f.filePath, f.fileContent, f.fileDateModified, f.sourceId)),
            loaded.Select(f => (f.filePath, f.fileContent, f.fileDateModified, f.sourceId)));
    }

    [Fact]
    public void ASecondSave_ReplacesTheFirst_AndLongTextIsCut()
    {
        using var folder = new TempFolder();
        _service.Save(folder.Path, "key", Files(5, "old"), new FolderCacheSaveOptions { MaxFilesPerCacheShard = 1 });
        var replacement = new List<FileData> { new("/docs/a.txt", "new text that is long", DateTime.Today) };

        // The content is cut to 8 characters, so "new text that is long" becomes "new text".
        _service.Save(folder.Path, "key", replacement, new FolderCacheSaveOptions { MaxCachedContentCharacters = 8 });
        var loaded = _service.LoadValidated(folder.Path, "key", new FolderCacheLoadOptions());

        Assert.Equal("new text", Assert.Single(loaded).fileContent);
        // The earlier save wrote the index plus one shard per file. After the replacement only the
        // index and a single shard remain, so the old shards are removed.
        Assert.Equal(2, Directory.GetFiles(folder.Path).Length);
    }

    [Fact]
    public void DamagedForeignOutdatedOrMissingCaches_LoadAsNothing()
    {
        using var folder = new TempFolder();
        var options = new FolderCacheLoadOptions();
        _service.Save(folder.Path, "damaged", Files(3), new FolderCacheSaveOptions());
        // With three files and default options there is exactly one shard beside the index.
        // Cutting the last six bytes from it damages the cache.
        var shard = Directory.GetFiles(folder.Path).Single(f => f != _service.GetCacheFilePath(folder.Path, "damaged"));
        File.WriteAllBytes(shard, File.ReadAllBytes(shard)[..^6]);
        _service.Save(folder.Path, "foreign", Files(3), new FolderCacheSaveOptions());
        // Replaces the index with unrelated JSON text.
        File.WriteAllText(_service.GetCacheFilePath(folder.Path, "foreign"), "{\"json\": true}");
        _service.Save(folder.Path, "old", Files(3), new FolderCacheSaveOptions());
        var index = File.ReadAllBytes(_service.GetCacheFilePath(folder.Path, "old"));
        // Writes the integer 5 at byte offset 4 of the index. A load that requires the current
        // version refuses it, while the same file loads with RequireCurrentVersion off.
        BitConverter.GetBytes(5).CopyTo(index, 4);
        File.WriteAllBytes(_service.GetCacheFilePath(folder.Path, "old"), index);

        Assert.Null(_service.LoadValidated(folder.Path, "damaged", options));
        Assert.Null(_service.LoadValidated(folder.Path, "foreign", options));
        Assert.Null(_service.LoadValidated(folder.Path, "old", options));
        Assert.Null(_service.LoadValidated(folder.Path, "missing", options));
        Assert.NotNull(_service.LoadValidated(folder.Path, "old", new FolderCacheLoadOptions { RequireCurrentVersion = false }));
    }

    [Fact]
    public void CachesOverTheLoadLimits_AreRefused_AndDeleteRemovesEveryFile()
    {
        using var folder = new TempFolder();
        _service.Save(folder.Path, "key", Files(4), new FolderCacheSaveOptions { MaxFilesPerCacheShard = 2 });

        // A 10-byte limit on cache files rejects the saved files. A content limit of 3 rejects
        // texts such as "text 0", which have 6 characters.
        Assert.Null(_service.LoadValidated(folder.Path, "key", new FolderCacheLoadOptions { MaxCacheFileSizeBytes = 10 }));
        Assert.Null(_service.LoadValidated(folder.Path, "key", new FolderCacheLoadOptions { MaxFileContentLength = 3 }));

        // Delete removes the index together with both shards, leaving the folder empty.
        _service.Delete(folder.Path, "key");
        Assert.Empty(Directory.GetFiles(folder.Path));
    }
}
