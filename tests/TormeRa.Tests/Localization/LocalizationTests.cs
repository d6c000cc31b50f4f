/*
 * Checks the localization tables against the keys the program's own sources use. It scans the
 * top-level .cs files for calls to L, GetString and a fixed list of wrappers, and takes their
 * capitalized string literals as keys. Each key must then have a Chinese and an English text, with
 * the same {n} placeholders and HTML tags in both. Other tests cover argument formatting, an
 * unknown key coming back as itself, and language-code normalization. Every test changes the
 * static SharedLocalizationManager language, so Dispose sets it back to en-US.
 */
using System.Text.RegularExpressions;
using TormeRa.Core.Localization;

namespace TormeRa.Tests.Localization;

public class LocalizationTests : IDisposable
{
    /// <summary>
    /// xUnit disposes each test's instance after that test, so the shared static language is en-US
    /// again before the next test runs.
    /// </summary>
    public void Dispose() => SharedLocalizationManager.Configure("en-US");

    /// <summary>The keys the program's sources pass to L, GetString and the wrappers around them.</summary>
    private static HashSet<string> KeysUsedByTheProgram()
    {
        // Climbs five folders from the test output folder to the ValsaTec sources;
        // Directory.GetFiles below reads only that folder's own .cs files, not its subfolders.
        var sources = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../ValsaTec"));
        const string wrappers = "L|GetString|SetMenuHeader|SetToolTip|NativeItem|NativeSubMenu|ShowSaveFilePickerAsync|SetLoadedKeywordSearchLabel";
        // Group 1 is the called name and group 2 is the argument text up to the first ';' or '{'.
        // The match stops early where another wrapper call starts, so a nested call's literals
        // count under its own name.
        var calls = new Regex(@"\b(" + wrappers + @")\(((?:(?!\b(?:" + wrappers + @")\()[^;{])*)");
        var keys = new HashSet<string>();
        foreach (var file in Directory.GetFiles(sources, "*.cs"))
        {
            foreach (Match call in calls.Matches(File.ReadAllText(file)))
            {
                // NativeSubMenu's first argument is a diagnostic name, not a key.
                var literals = Regex.Matches(call.Groups[2].Value, "\"([A-Z][A-Za-z0-9]+)\"").Select(m => m.Groups[1].Value);
                // A key is a quoted literal of an uppercase letter followed by at least one letter
                // or digit, e.g. "AvaloniaSearchButton"; "ok" and "Save file" are not taken.
                keys.UnionWith(call.Groups[1].Value == "NativeSubMenu" ? literals.Skip(1) : literals);
            }
        }

        // The literal TormeRa fits the key pattern but is removed, so it is not required to have
        // texts.
        keys.Remove("TormeRa");
        // The help-page keys are added whether or not the scan finds them, so the Chinese check
        // always covers them.
        keys.UnionWith(new[] { "HelpPageHtml", "HelpPageMacHtml", "HelpPageLinuxHtml", "HelpPageTocHtml", "HelpPageMacTocHtml", "HelpPageLinuxTocHtml" });
        return keys;
    }

    [Fact]
    public void EveryKeyTheProgramUses_HasATextInBothLanguages()
    {
        var keys = KeysUsedByTheProgram();
        // A floor on the count guards the scan: a wrong folder or a regex that matches nothing
        // would give an empty set, and the empty-list assertions below would then pass.
        Assert.True(keys.Count > 250, "too few keys found: " + keys.Count);

        SharedLocalizationManager.Configure("zh-CN");
        // GetString returns the key itself when it has no text, so a result equal to the key marks
        // a missing text.
        var missingChinese = keys.Where(k => SharedLocalizationManager.GetString(k) == k).ToList();
        SharedLocalizationManager.Configure("en-US");
        // English help comes from the program's built-in help page, which the code uses when
        // these keys have no text.
        var missingEnglish = keys.Where(k => !k.StartsWith("HelpPage") && SharedLocalizationManager.GetString(k) == k).ToList();

        Assert.Empty(missingChinese);
        Assert.Empty(missingEnglish);
    }

    [Fact]
    public void Arguments_AreFormatted_AndAnUnknownKeyComesBackAsItself()
    {
        SharedLocalizationManager.Configure("en-US");

        Assert.Equal("3 of 10 files", SharedLocalizationManager.GetString("AvaloniaFilesCounterProcessed", 3, 10));
        Assert.Equal("NoSuchKey", SharedLocalizationManager.GetString("NoSuchKey"));
        Assert.Equal("HelpPageLinuxHtml", SharedLocalizationManager.GetString("HelpPageLinuxHtml"));
    }

    [Fact]
    public void Configure_SwitchesTheLanguage_AndCodesAreNormalized()
    {
        // Case is normalized, zh_Hans maps to zh-CN, and an unsupported language falls back to
        // en-US.
        Assert.Equal("zh-CN", SharedLocalizationManager.NormalizeLanguageCode("ZH-cn"));
        Assert.Equal("zh-CN", SharedLocalizationManager.NormalizeLanguageCode("zh_Hans"));
        Assert.Equal("en-US", SharedLocalizationManager.NormalizeLanguageCode("fr-FR"));

        SharedLocalizationManager.Configure("ZH-cn");
        Assert.Equal("zh-CN", SharedLocalizationManager.CurrentLanguageCode);
        Assert.Equal("搜索", SharedLocalizationManager.GetString("AvaloniaSearchButton"));
        SharedLocalizationManager.Configure("en-US");
        Assert.Equal("Search", SharedLocalizationManager.GetString("AvaloniaSearchButton"));
    }

    [Fact]
    public void ArgumentPlaceholders_AndHtmlTexts_MatchAcrossLanguages()
    {
        foreach (var key in KeysUsedByTheProgram().Where(k => !k.StartsWith("HelpPage")))
        {
            SharedLocalizationManager.Configure("en-US");
            var english = SharedLocalizationManager.GetString(key);
            SharedLocalizationManager.Configure("zh-CN");
            var chinese = SharedLocalizationManager.GetString(key);

            Assert.True(Placeholders(english).SetEquals(Placeholders(chinese)), key);
            // "<[a-z]+" counts only opening tags, because a closing tag starts with '/'. For
            // example, "<b>x</b><br>" gives 2, and the next line needs the 1 that is not <br> to
            // match its 1 closing tag.
            Assert.Equal(Regex.Matches(english, "<[a-z]+").Count, Regex.Matches(chinese, "<[a-z]+").Count);
            Assert.Equal(Regex.Matches(english, "<(?!br>)[a-z]+").Count, Regex.Matches(english, "</[a-z]+>").Count);
        }
    }

    /// <summary>
    /// A set, so order and repeats don't matter: "{1} of {0}" and "{0}: {1} {1}" both give {0},{1}.
    /// </summary>
    private static HashSet<string> Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).ToHashSet();
}
