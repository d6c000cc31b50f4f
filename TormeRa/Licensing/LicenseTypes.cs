using System;

namespace TormeRa.Licensing;

/// <summary>The licence kept on disk: the key the activation server accepted.</summary>
public class StoredLicense
{
    public string LicenseKey { get; set; }

    public DateTime? ActivatedUtc { get; set; }

    public DateTime? LastValidatedUtc { get; set; }
}

/// <summary>Where the licence is kept.</summary>
public interface ILicenseStorage
{
    StoredLicense Load();

    void Save(StoredLicense license);

    void Clear();
}

/// <summary>The edition the program runs as.</summary>
public enum ApplicationMode
{
    Free,
    Trial,
    Registered,
    LicensedPro
}

public class TrialEvaluation
{
    public ApplicationMode Mode { get; set; } = ApplicationMode.Free;
}

/// <summary>
/// There is no trial: a valid paid licence gives the licensed edition, anything else the free one.
/// </summary>
public class DisabledTrialEvaluator
{
    public TrialEvaluation Evaluate(bool hasValidPaidLicense)
    {
        return new TrialEvaluation { Mode = hasValidPaidLicense ? ApplicationMode.LicensedPro : ApplicationMode.Free };
    }
}

/// <summary>The activation server's answer.</summary>
public enum LicenseActivationStatus
{
    Activated,
    InvalidKey,
    NoInternet,
    UsedOnThreeDevices,
    UsedOnTwentyDevices,
    UsedOnOneHundredFiftyDevices,
    UsedOnThreeThousandDevices,
    InvalidResponse
}

public class LicenseActivationResult
{
    public bool IsSuccess { get; set; }

    public LicenseActivationStatus Status { get; set; }

    public string DiagnosticMessage { get; set; }
}
