namespace ValsaTec;

/// <summary>
/// Outcome of a Mac App Store in-app purchase / restore flow.
/// </summary>
internal enum MacAppStorePurchaseStatus
{
    Inactive,
    Active,
    ProductUnavailable,
    Error,
    /// <summary>
    /// Reported when the purchase is started but not yet completed.
    /// </summary>
    Pending
}

/// <summary>
/// Outcome of a Velopack update probe.
/// </summary>
internal enum MacUpdateCheckStatus
{
    NoUpdate,
    UpdateReady,
    NotConfigured,
    /// <summary>
    /// Reported when the app was not installed through Velopack, so no update check can run.
    /// </summary>
    NotVelopackInstalled
}

/// <summary>
/// Outcome of a Linux update probe.
/// </summary>
internal enum LinuxUpdateCheckStatus
{
    NoUpdate,
    UpdateAvailable,
    /// <summary>
    /// Reported when no update source has been set up.
    /// </summary>
    NotConfigured
}
