/*
 * Picks the license store: when App Store distribution is enabled, one that keeps nothing,
 * otherwise license.json in the app data folder. The file store returns an empty license on a
 * missing or unreadable file and logs read errors.
 */
using System;
using System.IO;
using System.Text.Json;
using TormeRa.Licensing;

namespace ValsaTec;

public static class AvaloniaLicenseStorageFactory
{
    /// <summary>
    /// IsEnabled is hard-wired false, so the file store is what this returns.
    /// </summary>
    public static ILicenseStorage Create(string appDataFolder, Action<string> log)
    {
        if (AppStoreDistribution.IsEnabled)
        {
            return new NoOpLicenseStorage();
        }

        return new FileLicenseStorage(Path.Combine(appDataFolder, "license.json"), log);
    }
}

/// <summary>
/// Load always returns a new empty license, and Save and Clear discard their input.
/// </summary>
internal sealed class NoOpLicenseStorage : ILicenseStorage
{
    public StoredLicense Load() => new();

    public void Save(StoredLicense license)
    {
    }

    public void Clear()
    {
    }
}

internal sealed class FileLicenseStorage : ILicenseStorage
{
    private readonly string _path;
    private readonly Action<string> _log;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public FileLicenseStorage(string path, Action<string> log)
    {
        _path = path;
        _log = log;
    }

    /// <summary>
    /// A missing file gives an empty license without logging; read or parse errors are logged
    /// through the callback.
    /// </summary>
    public StoredLicense Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new StoredLicense();
            }

            return JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_path)) ?? new StoredLicense();
        }
        catch (Exception ex)
        {
            _log?.Invoke("Could not read license file: " + ex.Message);
            return new StoredLicense();
        }
    }

    /// <summary>
    /// Creates the folder and overwrites the file; a null license writes an empty one, and IO
    /// errors propagate.
    /// </summary>
    public void Save(StoredLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? Constants.GetAppDataFolder());
        var json = JsonSerializer.Serialize(license ?? new StoredLicense(), _jsonOptions);
        File.WriteAllText(_path, json);
    }

    /// <summary>
    /// A missing file is simply left alone.
    /// </summary>
    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
