using TormeRa.Core.Localization;

namespace ValsaTec;

/// <summary>
/// Adjusts outside links to the build's distribution: the reseller build sends the product
/// site's purchase page to its distributor's purchase page. Every other link is left as it is.
/// </summary>
internal static class DistributionConfig
{
    public static string ApplyPurchaseUrlOverrides(string url)
    {
        if (!Constants.IsResellerBuild || string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        return url.StartsWith(SharedLocalizationManager.GetTormeRaUrl("/buy-now"), StringComparison.OrdinalIgnoreCase)
            ? Constants.ResellerPurchaseUrl
            : url;
    }
}
