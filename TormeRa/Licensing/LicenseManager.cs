using System.Threading.Tasks;
using TormeRa.Licensing;

namespace TormeRa.Core;

/// <summary>
/// Holds the licence session of this run: the licence the server last confirmed, with its
/// validation time, until it is written back to its storage.
/// </summary>
public static class LicenseManager
{
    private static readonly object Gate = new object();
    private static ILicenseStorage _storage;
    private static StoredLicense _pending;

    internal static void TrackSession(ILicenseStorage storage, StoredLicense license)
    {
        lock (Gate)
        {
            _storage = storage;
            _pending = license;
        }
    }

    /// <summary>Writes the confirmed licence back when it changed this session; otherwise does nothing.</summary>
    public static Task PersistSessionIfNeededAsync()
    {
        ILicenseStorage storage;
        StoredLicense license;
        lock (Gate)
        {
            storage = _storage;
            license = _pending;
            _pending = null;
        }

        return license == null ? Task.CompletedTask : Task.Run(() => storage.Save(license));
    }
}
