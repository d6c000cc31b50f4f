using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using TormeRa.Core;

namespace TormeRa.Licensing;

/// <summary>
/// Activates licence keys with the activation server and keeps the accepted one. The server is
/// asked each time: a key counts only while the server accepts it, so no stored file, date or
/// setting makes the licensed edition by itself.
/// </summary>
/// <remarks>
/// The request is a form POST of key, os (1 Windows, 2 macOS, 3 Linux), version and action
/// ("activate" or "validate"); the answer is JSON: {"status": "activated" | "invalid_key" |
/// "used_3" | "used_20" | "used_150" | "used_3000", "message": "..."}.
/// </remarks>
public class LicenseService
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly Dictionary<string, LicenseActivationStatus> Statuses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["activated"] = LicenseActivationStatus.Activated,
        ["invalid_key"] = LicenseActivationStatus.InvalidKey,
        ["used_3"] = LicenseActivationStatus.UsedOnThreeDevices,
        ["used_20"] = LicenseActivationStatus.UsedOnTwentyDevices,
        ["used_150"] = LicenseActivationStatus.UsedOnOneHundredFiftyDevices,
        ["used_3000"] = LicenseActivationStatus.UsedOnThreeThousandDevices
    };

    private readonly ILicenseStorage _storage;

    public LicenseService(ILicenseStorage storage)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    public StoredLicense LoadStoredLicense()
    {
        return _storage.Load() ?? new StoredLicense();
    }

    /// <summary>True only when a key is stored and the server accepts it now.</summary>
    public bool HasValidPaidLicense(StoredLicense license, string activationUrl, int os, string appVersion)
    {
        if (string.IsNullOrWhiteSpace(license?.LicenseKey))
        {
            return false;
        }

        var result = Ask(activationUrl, license.LicenseKey, os, appVersion, "validate");
        if (!result.IsSuccess)
        {
            return false;
        }

        license.LastValidatedUtc = DateTime.UtcNow;
        LicenseManager.TrackSession(_storage, license);
        return true;
    }

    /// <summary>Sends the key to the server and stores it only when the server accepts it.</summary>
    public LicenseActivationResult ActivateAndStore(string licenseKey, string activationUrl, int os, string appVersion)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new LicenseActivationResult { Status = LicenseActivationStatus.InvalidKey };
        }

        var result = Ask(activationUrl, licenseKey.Trim(), os, appVersion, "activate");
        if (result.IsSuccess)
        {
            var now = DateTime.UtcNow;
            _storage.Save(new StoredLicense { LicenseKey = licenseKey.Trim(), ActivatedUtc = now, LastValidatedUtc = now });
        }

        return result;
    }

    private static LicenseActivationResult Ask(string activationUrl, string licenseKey, int os, string appVersion, string action)
    {
        string body;
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["key"] = licenseKey,
                ["os"] = os.ToString(),
                ["version"] = appVersion ?? string.Empty,
                ["action"] = action
            });
            using var response = Task.Run(() => Http.PostAsync(activationUrl, form)).GetAwaiter().GetResult();
            body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return new LicenseActivationResult
                {
                    Status = LicenseActivationStatus.InvalidResponse,
                    DiagnosticMessage = "HTTP " + (int)response.StatusCode
                };
            }
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException || ex is UriFormatException)
        {
            return new LicenseActivationResult { Status = LicenseActivationStatus.NoInternet, DiagnosticMessage = ex.Message };
        }

        try
        {
            using var answer = JsonDocument.Parse(body);
            var status = answer.RootElement.GetProperty("status").GetString();
            string message = answer.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
            if (status == null || !Statuses.TryGetValue(status, out var parsed))
            {
                return new LicenseActivationResult { Status = LicenseActivationStatus.InvalidResponse, DiagnosticMessage = status };
            }

            return new LicenseActivationResult
            {
                IsSuccess = parsed == LicenseActivationStatus.Activated,
                Status = parsed,
                DiagnosticMessage = message
            };
        }
        catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
        {
            return new LicenseActivationResult { Status = LicenseActivationStatus.InvalidResponse, DiagnosticMessage = ex.Message };
        }
    }
}
