using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web;

namespace ValsaTec;

public sealed class TormeRaLink
{
    public string Action { get; }
    public string Target { get; }
    public string FragmentIndex { get; }

    /// <summary>
    /// Nulls become empty strings, so the three properties are never null.
    /// </summary>
    public TormeRaLink(string action, string target = "", string fragmentIndex = "")
    {
        Action = action ?? "";
        Target = target ?? "";
        FragmentIndex = fragmentIndex ?? "";
    }

    public static string Open(string target)
    {
        return Build("open", new Dictionary<string, string>
        {
            ["target"] = target ?? ""
        });
    }

    public static string Show(string filePath, int fragmentIndex)
    {
        return Build("show", new Dictionary<string, string>
        {
            ["file"] = filePath ?? "",
            ["index"] = fragmentIndex.ToString()
        });
    }

    public static string Command(string action, string target = "")
    {
        var values = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(target))
        {
            values["target"] = target;
        }

        return Build(action, values);
    }

    public static bool TryParse(string href, [NotNullWhen(true)] out TormeRaLink? link)
    {
        link = null;
        if (string.IsNullOrWhiteSpace(href))
        {
            return false;
        }

        if (Uri.TryCreate(href, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, "tormera", StringComparison.OrdinalIgnoreCase))
        {
            var query = ParseQuery(uri.Query);
            var action = uri.Host;
            if (string.IsNullOrWhiteSpace(action))
            {
                action = uri.AbsolutePath.Trim('/');
            }

            if (string.Equals(action, "show", StringComparison.OrdinalIgnoreCase))
            {
                query.TryGetValue("file", out var filePath);
                query.TryGetValue("index", out var fragmentIndex);
                link = new TormeRaLink("show", filePath ?? "", fragmentIndex ?? "");
                // A show link counts only with a non-blank file; the index may be missing or
                // non-numeric.
                return !string.IsNullOrWhiteSpace(link.Target);
            }

            // Every other action keeps only its target value, and any other query keys are
            // dropped.
            query.TryGetValue("target", out var commandTarget);
            link = new TormeRaLink(action, commandTarget ?? "");
            return !string.IsNullOrWhiteSpace(link.Action);
        }

        // Legacy links use pipe-separated anchors like open|url, show|file|index and function|NAME.
        // Only the program's own actions count, so web links (http, https, mailto) are not taken
        // for a one-part pipe link.
        return TryParseLegacyPipeLink(href, out link) && IsKnownInternalAction(link.Action);
    }

    public static bool TryConvertLegacyHref(string href, out string convertedHref)
    {
        convertedHref = href;
        if (!TryParseLegacyPipeLink(href, out var link) || !IsKnownInternalAction(link.Action))
        {
            return false;
        }

        convertedHref = link.ToHref();
        return true;
    }

    public string ToHref()
    {
        if (string.Equals(Action, "open", StringComparison.OrdinalIgnoreCase))
        {
            return Open(Target);
        }

        if (string.Equals(Action, "show", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(FragmentIndex, out var fragmentIndex))
        {
            return Show(Target, fragmentIndex);
        }

        // This is reached for a show whose index is not an integer, and for every action other
        // than open and show; only the action and target are kept.
        return Command(Action, Target);
    }

    private static string Build(string action, IDictionary<string, string> values)
    {
        // Action, keys and values each pass through EscapeDataString, so spaces, slashes or
        // ampersands inside them cannot split the URL.
        var url = $"tormera://{Uri.EscapeDataString(action ?? "")}";
        var separator = '?';
        foreach (var pair in values)
        {
            url += $"{separator}{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value ?? "")}";
            separator = '&';
        }

        return url;
    }

    private static bool TryParseLegacyPipeLink(string href, [NotNullWhen(true)] out TormeRaLink? link)
    {
        link = null;
        var parts = href.Split('|');
        if (parts.Length < 1)
        {
            return false;
        }

        // Parts are URL-decoded, so %20 and + both become spaces; a third part becomes the
        // fragment index, and any later parts are ignored.
        var action = HttpUtility.UrlDecode(parts[0] ?? "");
        if (string.IsNullOrWhiteSpace(action))
        {
            return false;
        }

        var target = parts.Length > 1 ? HttpUtility.UrlDecode(parts[1] ?? "") : "";
        var fragmentIndex = parts.Length > 2 ? HttpUtility.UrlDecode(parts[2] ?? "") : "";
        link = new TormeRaLink(action, target, fragmentIndex);
        return true;
    }

    private static bool IsKnownInternalAction(string action)
    {
        // Matching ignores case, so OPEN|x is accepted as open.
        return string.Equals(action, "open", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "show", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "function", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "reload", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "browse", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "options", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "help", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "helpsection", StringComparison.OrdinalIgnoreCase)
            || string.Equals(action, "upgradepro", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys ignore case; a repeated key keeps its last value, and a part without '=' maps its
        // name to an empty string.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return values;
        }

        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = part.IndexOf('=');
            if (equals < 0)
            {
                values[Uri.UnescapeDataString(part)] = "";
                continue;
            }

            var key = Uri.UnescapeDataString(part[..equals]);
            var value = Uri.UnescapeDataString(part[(equals + 1)..]);
            values[key] = value;
        }

        return values;
    }
}
