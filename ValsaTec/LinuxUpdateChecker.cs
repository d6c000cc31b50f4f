/*
 * Checks a remote feed for a newer Linux release and wraps the outcome in a
 * LinuxUpdateCheckResult. CheckAsync fetches the feed text over a shared HttpClient.
 * ParseUpdateInfo then decides whether the text is JSON, XML or a plain version line, and fills a
 * private LinuxUpdateInfo. IsNewerVersion compares the found version with the built-in current
 * version "7.5". A missing download URL falls back to Constants.LinuxDownloadUrl at each layer,
 * and network, HTTP status and parse errors are not caught here, so they reach the caller.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ValsaTec
{
    internal sealed class LinuxUpdateChecker
    {
        /// <summary>
        /// One client is shared by every instance, so the 15-second limit covers each request from
        /// all of them; a slow feed surfaces as a TaskCanceledException from CheckAsync.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private readonly string _updateInfoUrl;

        public LinuxUpdateChecker()
            : this(Constants.LinuxUpdateInfoUrl)
        {
        }

        public LinuxUpdateChecker(string updateInfoUrl)
        {
            // A null or blank URL becomes empty, which makes IsSupported false and CheckAsync
            // return NotConfigured without sending any request.
            _updateInfoUrl = (updateInfoUrl ?? "").Trim();
        }

        public bool IsSupported => OperatingSystem.IsLinux() && !string.IsNullOrWhiteSpace(_updateInfoUrl);
        public string UpdateInfoUrl => _updateInfoUrl;

        public async Task<LinuxUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
        {
            if (!IsSupported)
                return LinuxUpdateCheckResult.NotConfigured();

            var responseText = await ReadUpdateInfoAsync(cancellationToken);
            // ReadAsStringAsync is not given the token, so a cancellation during the body read is
            // only noticed here, before parsing.
            cancellationToken.ThrowIfCancellationRequested();
            var info = ParseUpdateInfo(responseText);
            // An empty version, for example from a blank response, is reported as no update, with
            // the current version filled in as the latest one.
            if (string.IsNullOrWhiteSpace(info.LatestVersion))
                return LinuxUpdateCheckResult.NoUpdate("7.5", info.DownloadUrl, info.Instructions);

            // The result constructor swaps a blank download URL from the feed for the default.
            return IsNewerVersion(info.LatestVersion, "7.5")
                ? LinuxUpdateCheckResult.UpdateAvailable(info.LatestVersion, info.DownloadUrl, info.Instructions)
                : LinuxUpdateCheckResult.NoUpdate(info.LatestVersion, info.DownloadUrl, info.Instructions);
        }

        private async Task<string> ReadUpdateInfoAsync(CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _updateInfoUrl);
            request.Headers.UserAgent.ParseAdd("TormeRa/7.5");

            using var response = await HttpClient.SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException here, so an error page is never
            // parsed as a version.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        private static LinuxUpdateInfo ParseUpdateInfo(string? responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
                return new LinuxUpdateInfo();

            var trimmed = responseText.Trim();
            // HTML has to be rejected before the '<' test below, or an error or login page would
            // be parsed as XML.
            if (LooksLikeHtml(trimmed))
                throw new InvalidOperationException("The update feed did not return version metadata.");

            if (trimmed.StartsWith("{", StringComparison.Ordinal))
                return ParseJsonUpdateInfo(trimmed);

            if (trimmed.StartsWith("<", StringComparison.Ordinal))
                return ParseXmlUpdateInfo(trimmed);

            // Any other text is read as a bare version taken from its first non-empty line, so
            // "8.0\nRelease notes" gives "8.0". The text is already known to be non-empty, so the
            // split always has an entry.
            var firstLine = trimmed.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
            return new LinuxUpdateInfo { LatestVersion = firstLine, DownloadUrl = Constants.LinuxDownloadUrl };
        }

        private static LinuxUpdateInfo ParseJsonUpdateInfo(string trimmed)
        {
            // JObject lookups are case-sensitive, and malformed JSON throws. For each field the
            // first key present wins: version before latestVersion, downloadUrl before
            // linuxDownloadUrl, linuxInstructions before instructions. Values are used untrimmed.
            var json = JObject.Parse(trimmed);
            return new LinuxUpdateInfo
            {
                LatestVersion = (string?)json["version"] ??
                    (string?)json["latestVersion"] ?? string.Empty,
                DownloadUrl = (string?)json["downloadUrl"] ??
                    (string?)json["linuxDownloadUrl"] ?? Constants.LinuxDownloadUrl,
                Instructions = (string?)json["linuxInstructions"] ??
                    (string?)json["instructions"] ?? string.Empty
            };
        }

        private static LinuxUpdateInfo ParseXmlUpdateInfo(string trimmed)
        {
            var xml = XDocument.Parse(trimmed);
            var root = xml.Root;
            // Each field tries the <linux> child first, then linux-prefixed elements on the root,
            // then generic root elements. A present but empty element yields "", which is not null
            // and so ends that field's fallback chain.
            var linux = FindChild(root, "linux");
            var latestVersion = GetChildValue(linux, "version", "latestVersion") ??
                GetChildValue(root, "linuxVersion", "linuxLatestVersion") ??
                GetChildValue(root, "version", "latestVersion") ??
                string.Empty;
            var downloadUrl = GetChildValue(linux, "downloadUrl", "linuxDownloadUrl") ??
                GetChildValue(root, "linuxDownloadUrl") ??
                GetChildValue(root, "downloadUrl") ??
                Constants.LinuxDownloadUrl;
            var instructions = GetChildValue(linux, "instructions", "linuxInstructions") ??
                GetChildValue(root, "linuxInstructions") ??
                GetChildValue(root, "instructions") ?? string.Empty;
            return new LinuxUpdateInfo
            {
                LatestVersion = latestVersion,
                DownloadUrl = downloadUrl,
                Instructions = instructions
            };
        }

        /// <summary>
        /// Matches local names ignoring case and namespace, looking only at direct children; a null
        /// parent passes through as null, so the chained lookups work when &lt;linux&gt; is absent.
        /// </summary>
        private static XElement? FindChild(XElement? parent, string name)
        {
            if (parent == null)
                return null;

            return parent.Elements()
                .FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first child in document order that bears any of the names wins, whatever the order
        /// of names. Its trimmed Value joins the text of all its descendants.
        /// </summary>
        private static string? GetChildValue(XElement? parent, params string[] names)
        {
            if (parent == null)
                return null;

            return parent.Elements()
                .FirstOrDefault(x => names.Any(name =>
                    string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)))
                ?.Value?.Trim();
        }

        /// <summary>
        /// The text is already trimmed, so leading whitespace cannot hide a doctype or html tag.
        /// </summary>
        private static bool LooksLikeHtml(string text)
        {
            return text.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When both sides parse, "v8.0.1-beta" becomes 8.0.1 and beats 7.5. Otherwise any text
        /// that differs from the current version, ignoring case and outer spaces, such as
        /// "nightly", counts as newer.
        /// </summary>
        private static bool IsNewerVersion(string latestVersion, string currentVersion)
        {
            if (TryParseVersion(latestVersion, out var latest) &&
                TryParseVersion(currentVersion, out var current))
                return latest.CompareTo(current) > 0;

            return !string.Equals(latestVersion.Trim(), currentVersion.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseVersion(string? value, out Version version)
        {
            var normalized = (value ?? string.Empty).Trim();
            // One leading 'v' and any '-' or '+' suffix are stripped, so "V7.6+build" parses as
            // 7.6. A lone number such as "8" still fails, because Version needs at least two
            // parts.
            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(1);

            var suffixIndex = normalized.IndexOfAny(new[] { '-', '+' });
            if (suffixIndex >= 0)
                normalized = normalized.Substring(0, suffixIndex);

            if (Version.TryParse(normalized, out var parsed))
            {
                version = parsed;
                return true;
            }

            version = new Version(0, 0);
            return false;
        }

        private sealed class LinuxUpdateInfo
        {
            public string LatestVersion { get; set; } = string.Empty;
            public string DownloadUrl { get; set; } = Constants.LinuxDownloadUrl;
            public string Instructions { get; set; } = string.Empty;
        }
    }

    /// <summary>
    /// Immutable outcome built only through the three factories; NotConfigured leaves the version
    /// and instructions empty.
    /// </summary>
    internal sealed class LinuxUpdateCheckResult
    {
        private LinuxUpdateCheckResult(
            LinuxUpdateCheckStatus status,
            string latestVersion = "",
            string downloadUrl = "",
            string instructions = "")
        {
            Status = status;
            LatestVersion = latestVersion ?? string.Empty;
            // A null or whitespace URL is replaced by Constants.LinuxDownloadUrl, and any other
            // URL is trimmed.
            DownloadUrl = string.IsNullOrWhiteSpace(downloadUrl)
                ? Constants.LinuxDownloadUrl
                : downloadUrl.Trim();
            Instructions = instructions ?? string.Empty;
        }

        public LinuxUpdateCheckStatus Status { get; }
        public string LatestVersion { get; }
        public string DownloadUrl { get; }
        public string Instructions { get; }

        public static LinuxUpdateCheckResult NoUpdate(string latestVersion, string downloadUrl, string instructions)
        {
            return new LinuxUpdateCheckResult(LinuxUpdateCheckStatus.NoUpdate, latestVersion, downloadUrl, instructions);
        }

        public static LinuxUpdateCheckResult UpdateAvailable(string latestVersion, string downloadUrl, string instructions)
        {
            return new LinuxUpdateCheckResult(LinuxUpdateCheckStatus.UpdateAvailable, latestVersion, downloadUrl, instructions);
        }

        public static LinuxUpdateCheckResult NotConfigured()
        {
            return new LinuxUpdateCheckResult(LinuxUpdateCheckStatus.NotConfigured);
        }
    }
}
