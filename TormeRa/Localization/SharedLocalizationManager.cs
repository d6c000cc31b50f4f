using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TormeRa.Core.Localization;

/// <summary>A language the interface is offered in; the combo box shows its DisplayName.</summary>
public class SupportedLanguage
{
    public SupportedLanguage(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}

/// <summary>
/// The interface text. Each language's table is a JSON file of key → text shipped inside this
/// assembly (Localization/&lt;code&gt;.json). A key missing from the current language falls back
/// to the default language and then to the key itself.
/// </summary>
public static class SharedLocalizationManager
{
    public const string DefaultCode = "en-US";

    private static readonly object Gate = new object();
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new(StringComparer.OrdinalIgnoreCase);
    private static string _currentLanguageCode = DefaultCode;

    public static IReadOnlyList<SupportedLanguage> SupportedLanguages { get; } = new[]
    {
        new SupportedLanguage("en-US", "English"),
        new SupportedLanguage("zh-CN", "简体中文")
    };

    public static string DefaultLanguageCode => DefaultCode;

    public static string CurrentLanguageCode => _currentLanguageCode;

    /// <summary>Chooses the language of the text that GetString returns.</summary>
    public static void Configure(string languageCode)
    {
        _currentLanguageCode = NormalizeLanguageCode(languageCode);
    }

    /// <summary>
    /// Maps a code to the supported language it names, ignoring case and region where needed
    /// ("ZH-cn" → "zh-CN", "zh" → "zh-CN"); anything else gives the default language.
    /// </summary>
    public static string NormalizeLanguageCode(string languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return DefaultCode;
        }

        var code = languageCode.Trim().Replace('_', '-');
        var exact = SupportedLanguages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact.Code;
        }

        var language = code.Split('-')[0];
        return SupportedLanguages.FirstOrDefault(l => l.Code.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase))?.Code
               ?? DefaultCode;
    }

    public static string GetBestSupportedLanguageCodeForCurrentEnvironment()
    {
        return NormalizeLanguageCode(CultureInfo.CurrentUICulture.Name);
    }

    public static string GetString(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        if (Table(_currentLanguageCode).TryGetValue(key, out var text) || Table(DefaultCode).TryGetValue(key, out text))
        {
            return text;
        }

        return key;
    }

    public static string GetString(string key, params object[] args)
    {
        var format = GetString(key);
        return args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
    }

    /// <summary>An absolute address on the product site, on its Chinese site for zh-CN.</summary>
    public static string GetTormeRaUrl(string path)
    {
        var site = _currentLanguageCode == "zh-CN" ? "https://cn.tormera.example" : "https://www.tormera.example";
        return site + "/" + (path ?? string.Empty).TrimStart('/');
    }

    private static Dictionary<string, string> Table(string languageCode)
    {
        lock (Gate)
        {
            if (!Tables.TryGetValue(languageCode, out var table))
            {
                table = Load(languageCode);
                Tables[languageCode] = table;
            }

            return table;
        }
    }

    private static Dictionary<string, string> Load(string languageCode)
    {
        using var stream = typeof(SharedLocalizationManager).Assembly
            .GetManifestResourceStream("TormeRa.Localization." + languageCode + ".json");
        if (stream == null)
        {
            return new Dictionary<string, string>();
        }

        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }
}
