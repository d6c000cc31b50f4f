/*
 * Fixed App Store bundle and Pro product identifiers, a distribution switch hard-wired to false,
 * and the upgrade command link.
 */
namespace ValsaTec;

internal static class AppStoreDistribution
{
    public const string BundleId = "org.tormera.TormeRa.MacAppStore";
    public const string ProProductId = "org.tormera.TormeRa.MacAppStore.pro";

    public static bool IsEnabled => false;

    public static string UpgradeToProHref => TormeRaLink.Command("upgradepro", "");
}
