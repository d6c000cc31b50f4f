using TormeRa.Core.Localization;

namespace TormeRa.App;

/// <summary>
/// The program's version, distribution flags, folders and web addresses. This is the direct
/// download build: neither the China nor the reseller build.
/// </summary>
public static class AppConstants
{
    /// <summary>Environment setting that points the Linux update check at another feed.</summary>
    public const string LinuxUpdateInfoUrlSetting = "TORMERA_UPDATE_URL";

    /// <summary>Environment setting that points licence activation at another server.</summary>
    public const string LicenseActivationUrlSetting = "TORMERA_ACTIVATION_URL";

    public static string DisplayVersion => "7.5";

    public static bool IsChinaBuild => false;

    public static bool IsResellerBuild => false;

    public static string DistributionChannel => ValsaTec.AppStoreDistribution.IsEnabled ? "appstore" : "direct";

    public static string DistributorName => "";

    public static string ResellerPurchaseUrl => SharedLocalizationManager.GetTormeRaUrl("/buy-now");

    public static string LinuxDownloadUrl => SharedLocalizationManager.GetTormeRaUrl("/download");

    public static string LinuxUpdateInfoUrl =>
        Environment.GetEnvironmentVariable(LinuxUpdateInfoUrlSetting) is { Length: > 0 } url
            ? url
            : "https://www.tormera.example/updates/linux.json";

    public static string MacosUpdateUrl => "https://www.tormera.example/updates/macos";

    /// <summary>The folder of settings.json, license.json, the log and the cache; it is created when missing.</summary>
    public static string GetAppDataFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TormeRa");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string GetLogFilePath() => Path.Combine(GetAppDataFolder(), "TormeRa.log");
}
