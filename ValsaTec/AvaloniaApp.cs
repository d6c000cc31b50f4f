/*
 * Stores user preferences as an indented settings.json in the app data folder, including a
 * newest-first list of indexed folders with the file-type filters and cache metadata each was
 * indexed with. Load and HasSavedLanguageCode swallow read and parse errors, falling back to
 * defaults or false, while Save lets IO errors propagate. Both Load and Save pass settings through
 * Normalize, so whatever is read or written has Appearance exactly "Light" or "Dark" with DarkMode
 * matching it. AddOrUpdateRecentFolder and ClearRecentFolders only change the object in memory, so
 * a Save call is needed to persist them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
namespace ValsaTec;

/// <summary>
/// Serialized as a whole with default System.Text.Json options, so only keys spelled exactly like
/// these PascalCase names bind, and any missing key keeps its initializer default.
/// </summary>
public class AvaloniaAppSettings
{
    /// <summary>
    /// Newest entry first, one entry per folder path ignoring case, trimmed to MaxRecentFolders by
    /// AddOrUpdateRecentFolder.
    /// </summary>
    public List<AvaloniaRecentFolder> RecentFolders { get; set; } = new();
    public string LastSearchedWords { get; set; } = "";
    public int OrderByIndex { get; set; } = 0;
    public int SearchModeIndex { get; set; } = 0;
    public bool CaseSensitive { get; set; } = false;
    public bool MatchWord { get; set; } = false;
    public bool AnyWords { get; set; } = false;
    public bool ExactPhrase { get; set; } = false;
    public bool SearchInFileNames { get; set; } = false;
    public bool IncludeSubfolders { get; set; } = true;
    public bool IncludeTextFiles { get; set; } = true;
    public bool IncludeRtfFiles { get; set; } = true;
    public bool IncludeDocFiles { get; set; } = true;
    public bool IncludeDocxFiles { get; set; } = true;
    public bool IncludeXlsFiles { get; set; } = true;
    public bool IncludeXlsxFiles { get; set; } = true;
    public bool IncludePptFiles { get; set; } = true;
    public bool IncludePptxFiles { get; set; } = true;
    public bool IncludeOdtFiles { get; set; } = true;
    public bool IncludeOdsFiles { get; set; } = true;
    public bool IncludeWpdFiles { get; set; } = true;
    public bool IncludePdfFiles { get; set; } = true;
    public bool IncludeWordFiles { get; set; } = true;
    public bool IncludeEmailFiles { get; set; } = true;
    public bool IncludeEpubFiles { get; set; } = true;
    public bool IncludeWpsWriterFiles { get; set; } = true;
    public bool IncludeWpsSpreadsheetFiles { get; set; } = true;
    public bool IncludeWpsPresentationFiles { get; set; } = true;
    public bool IncludeOfdFiles { get; set; } = true;
    public bool IncludeXmindFiles { get; set; } = true;
    public bool IncludeCnkiFiles { get; set; } = true;
    public bool IncludeAudioFiles { get; set; } = true;
    public bool IncludeVideoFiles { get; set; } = true;
    public bool IncludeImageFiles { get; set; } = true;
    public bool IncludeMediaFiles { get; set; } = true;
    public int ResultsPerFile { get; set; } = 10;
    /// <summary>
    /// A value of zero or below is treated as 100 when the recent list is trimmed.
    /// </summary>
    public int MaxRecentFolders { get; set; } = 100;
    public int MaxFileSizeMb { get; set; } = 100;
    public int MaxPdfSizeMb { get; set; } = 100;
    public int SingleFileTimeoutSeconds { get; set; } = 15;
    public bool ReloadLastFolderOnStartup { get; set; } = false;
    public bool EnableDiagnosticLogging { get; set; } = false;
    /// <summary>
    /// Normalize accepts only Light or Dark in any case and padding, so " dARK " is stored as
    /// "Dark"; anything else becomes "Light".
    /// </summary>
    public string Appearance { get; set; } = "Light";
    /// <summary>
    /// Derived from Appearance by Normalize, and only read on its own when Appearance is blank.
    /// </summary>
    public bool DarkMode { get; set; } = false;
    public string ExportSeparator { get; set; } = ";";
    public bool ExportUseQuotes { get; set; } = true;
    /// <summary>
    /// Load fills this default even when the file has no language, so HasSavedLanguageCode reads
    /// the raw JSON to tell the two apart.
    /// </summary>
    public string LanguageCode { get; set; } = "en-US";
}

/// <summary>
/// One remembered folder together with the filters and size limits it was indexed with and the
/// state of its cache.
/// </summary>
public class AvaloniaRecentFolder
{
    /// <summary>
    /// AddOrUpdateRecentFolder refuses blank keys, so entries it writes always carry a cache key.
    /// </summary>
    public string CacheKey { get; set; } = "";
    public string FolderPath { get; set; } = "";
    /// <summary>
    /// Carried over from the previous entry for the same path when an update passes a blank id.
    /// </summary>
    public string SecurityScopedBookmarkId { get; set; } = "";
    public int FilesCount { get; set; }
    public bool IncludeSubfolders { get; set; } = true;
    public bool IncludeTextFiles { get; set; } = true;
    public bool IncludeRtfFiles { get; set; } = true;
    public bool IncludeDocFiles { get; set; } = true;
    public bool IncludeDocxFiles { get; set; } = true;
    public bool IncludeXlsFiles { get; set; } = true;
    public bool IncludeXlsxFiles { get; set; } = true;
    public bool IncludePptFiles { get; set; } = true;
    public bool IncludePptxFiles { get; set; } = true;
    public bool IncludeOdtFiles { get; set; } = true;
    public bool IncludeOdsFiles { get; set; } = true;
    public bool IncludeWpdFiles { get; set; } = true;
    public bool IncludePdfFiles { get; set; } = true;
    public bool IncludeWordFiles { get; set; } = true;
    public bool IncludeEmailFiles { get; set; } = true;
    public bool IncludeEpubFiles { get; set; } = true;
    public bool IncludeWpsWriterFiles { get; set; } = true;
    public bool IncludeWpsSpreadsheetFiles { get; set; } = true;
    public bool IncludeWpsPresentationFiles { get; set; } = true;
    public bool IncludeOfdFiles { get; set; } = true;
    public bool IncludeXmindFiles { get; set; } = true;
    public bool IncludeCnkiFiles { get; set; } = true;
    public bool IncludeAudioFiles { get; set; } = true;
    public bool IncludeVideoFiles { get; set; } = true;
    public bool IncludeImageFiles { get; set; } = true;
    public bool IncludeMediaFiles { get; set; } = true;
    public int MaxFileSizeMb { get; set; } = 100;
    public int MaxPdfSizeMb { get; set; } = 100;
    public int CacheFormatVersion { get; set; } = 0;
    /// <summary>
    /// AddOrUpdateRecentFolder always writes 1; the initializer 0 applies only when the JSON lacks
    /// the key or the object is built elsewhere.
    /// </summary>
    public int FreeLimitMetadataVersion { get; set; } = 0;
    public bool CachedAsFreeVersion { get; set; } = false;
    public bool FreeVersionLimitReached { get; set; } = false;
    public bool MaxFilesReached { get; set; } = false;
    public int TotalEnumeratedFilesCount { get; set; } = 0;
}

public class AvaloniaSettingsService
{
    private readonly string _settingsPath;
    /// <summary>
    /// Used only for writing, to indent the output; reading uses default options.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The folder is not created here; Save creates it on first write.
    /// </summary>
    public AvaloniaSettingsService(string appDataFolder)
    {
        _settingsPath = Path.Combine(appDataFolder, "settings.json");
    }

    /// <summary>
    /// Returns defaults for a missing file, a literal JSON null or any read or parse error. A
    /// corrupt file therefore resets silently in memory and stays on disk until the next Save
    /// overwrites it.
    /// </summary>
    public AvaloniaAppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new AvaloniaAppSettings();
            }

            var json = File.ReadAllText(_settingsPath);
            return Normalize(JsonSerializer.Deserialize<AvaloniaAppSettings>(json) ?? new AvaloniaAppSettings());
        }
        catch
        {
            return new AvaloniaAppSettings();
        }
    }

    /// <summary>
    /// Checks the raw JSON, because a deserialized "en-US" can't be told from the default. The root
    /// must be an object, and either key spelling counts; non-string, blank or unreadable values
    /// give false.
    /// </summary>
    public bool HasSavedLanguageCode()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return false;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(_settingsPath));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            return HasNonEmptyStringProperty(document.RootElement, "LanguageCode") ||
                   HasNonEmptyStringProperty(document.RootElement, "languageCode");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Normalizes the caller's instance in place, so its Appearance and DarkMode change too. Unlike
    /// Load, IO failures here are not caught.
    /// </summary>
    public void Save(AvaloniaAppSettings settings)
    {
        settings = Normalize(settings);

        // CreateDirectory does nothing if the folder already exists, so it is safe to call on
        // every save.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath) ?? Constants.GetAppDataFolder());
        var json = JsonSerializer.Serialize(settings ?? new AvaloniaAppSettings(), _jsonOptions);
        // Replaces the whole file with the new JSON.
        File.WriteAllText(_settingsPath, json);
    }

    /// <summary>
    /// Mutates and returns the same instance. For example, blank Appearance with DarkMode true
    /// becomes "Dark", " lIGHT " becomes "Light", and "Sepia" becomes "Light".
    /// </summary>
    private static AvaloniaAppSettings Normalize(AvaloniaAppSettings settings)
    {
        settings ??= new AvaloniaAppSettings();
        if (string.IsNullOrWhiteSpace(settings.Appearance))
        {
            settings.Appearance = settings.DarkMode ? "Dark" : "Light";
        }

        // Trimming first lets padded values pass the comparison below.
        settings.Appearance = settings.Appearance.Trim();
        if (!string.Equals(settings.Appearance, "Light", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(settings.Appearance, "Dark", StringComparison.OrdinalIgnoreCase))
        {
            settings.Appearance = "Light";
        }
        else
        {
            // Only reached for a value matching Light or Dark, so it has at least one character;
            // "dARK" becomes "D" + "ark".
            settings.Appearance =
                char.ToUpperInvariant(settings.Appearance[0]) +
                settings.Appearance[1..].ToLowerInvariant();
        }

        // Rewritten from the final Appearance, so a stale DarkMode true with Appearance "Light"
        // becomes false.
        settings.DarkMode = string.Equals(settings.Appearance, "Dark", StringComparison.OrdinalIgnoreCase);
        return settings;
    }

    /// <summary>
    /// Moves the folder to the front of the recent list with the filters and cache state just used,
    /// replacing any entry whose path matches ignoring case. It silently does nothing for null
    /// settings or a blank path or cache key.
    /// </summary>
    public void AddOrUpdateRecentFolder(
        AvaloniaAppSettings settings,
        string folderPath,
        string cacheKey,
        int filesCount,
        bool includeSubfolders,
        bool includeTextFiles,
        bool includeRtfFiles,
        bool includeDocFiles,
        bool includeDocxFiles,
        bool includeXlsFiles,
        bool includeXlsxFiles,
        bool includePptFiles,
        bool includePptxFiles,
        bool includeOdtFiles,
        bool includeOdsFiles,
        bool includeWpdFiles,
        bool includePdfFiles,
        bool includeWordFiles,
        bool includeEmailFiles,
        bool includeEpubFiles,
        bool includeWpsWriterFiles,
        bool includeWpsSpreadsheetFiles,
        bool includeWpsPresentationFiles,
        bool includeOfdFiles,
        bool includeXmindFiles,
        bool includeCnkiFiles,
        bool includeAudioFiles,
        bool includeVideoFiles,
        bool includeImageFiles,
        bool includeMediaFiles,
        int maxFileSizeMb,
        int maxPdfSizeMb,
        int cacheFormatVersion,
        bool cachedAsFreeVersion,
        bool freeVersionLimitReached,
        bool maxFilesReached,
        int totalEnumeratedFilesCount,
        string securityScopedBookmarkId = "")
    {
        if (settings is null || string.IsNullOrWhiteSpace(folderPath) || string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        // Looked up before removal so that its bookmark id can be carried into the new entry.
        var existing = settings.RecentFolders.FirstOrDefault(x => string.Equals(x.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));
        // A non-blank incoming bookmark id replaces the stored one; a blank one keeps it.
        if (string.IsNullOrWhiteSpace(securityScopedBookmarkId))
        {
            securityScopedBookmarkId = existing?.SecurityScopedBookmarkId ?? "";
        }

        // Removes every entry with a matching path, not just the first, then inserts the new one
        // at index 0 as the most recent.
        settings.RecentFolders.RemoveAll(x => string.Equals(x.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));
        settings.RecentFolders.Insert(0, new AvaloniaRecentFolder
        {
            CacheKey = cacheKey,
            FolderPath = folderPath,
            SecurityScopedBookmarkId = securityScopedBookmarkId ?? "",
            FilesCount = filesCount,
            CacheFormatVersion = cacheFormatVersion,
            FreeLimitMetadataVersion = 1,
            CachedAsFreeVersion = cachedAsFreeVersion,
            FreeVersionLimitReached = freeVersionLimitReached,
            MaxFilesReached = maxFilesReached,
            TotalEnumeratedFilesCount = totalEnumeratedFilesCount,
            IncludeSubfolders = includeSubfolders,
            IncludeTextFiles = includeTextFiles,
            IncludeRtfFiles = includeRtfFiles,
            IncludeDocFiles = includeDocFiles,
            IncludeDocxFiles = includeDocxFiles,
            IncludeXlsFiles = includeXlsFiles,
            IncludeXlsxFiles = includeXlsxFiles,
            IncludePptFiles = includePptFiles,
            IncludePptxFiles = includePptxFiles,
            IncludeOdtFiles = includeOdtFiles,
            IncludeOdsFiles = includeOdsFiles,
            IncludeWpdFiles = includeWpdFiles,
            IncludePdfFiles = includePdfFiles,
            IncludeWordFiles = includeWordFiles,
            IncludeEmailFiles = includeEmailFiles,
            IncludeEpubFiles = includeEpubFiles,
            IncludeWpsWriterFiles = includeWpsWriterFiles,
            IncludeWpsSpreadsheetFiles = includeWpsSpreadsheetFiles,
            IncludeWpsPresentationFiles = includeWpsPresentationFiles,
            IncludeOfdFiles = includeOfdFiles,
            IncludeXmindFiles = includeXmindFiles,
            IncludeCnkiFiles = includeCnkiFiles,
            IncludeAudioFiles = includeAudioFiles,
            IncludeVideoFiles = includeVideoFiles,
            IncludeImageFiles = includeImageFiles,
            IncludeMediaFiles = includeMediaFiles,
            MaxFileSizeMb = maxFileSizeMb,
            MaxPdfSizeMb = maxPdfSizeMb
        });

        // For example, with MaxRecentFolders 3 and four entries, the oldest is dropped; with 0 or
        // below the cap is 100. Trimming assigns a new list instance.
        var maxRecent = settings.MaxRecentFolders > 0 ? settings.MaxRecentFolders : 100;
        if (settings.RecentFolders.Count > maxRecent)
        {
            settings.RecentFolders = settings.RecentFolders.Take(maxRecent).ToList();
        }
    }

    /// <summary>
    /// Only empties the in-memory list; a null settings object is ignored.
    /// </summary>
    public void ClearRecentFolders(AvaloniaAppSettings settings)
    {
        if (settings is null)
        {
            return;
        }

        settings.RecentFolders.Clear();
    }

    /// <summary>
    /// TryGetProperty matches names case-sensitively, which is why both spellings are tried;
    /// numbers, null and whitespace-only strings count as absent.
    /// </summary>
    private static bool HasNonEmptyStringProperty(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString());
    }
}
