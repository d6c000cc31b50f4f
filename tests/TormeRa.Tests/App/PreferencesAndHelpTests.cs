/*
 * Tests the preferences, recent folders, reset, help, about, license and update dialogs of the
 * main window in a headless Avalonia session. Settings are read back from settings.json under
 * TestApp.ConfigHome, and some checks reach private fields and methods through reflection. The
 * license and update tests point the program at local servers through environment variables and
 * clear them again in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TormeRa.Core.Localization;
using TormeRa.Tests.Licensing;
using ValsaTec;

namespace TormeRa.Tests.App;

public class PreferencesAndHelpTests
{
    private static string L(string key, params object[] args) => SharedLocalizationManager.GetString(key, args);

    private static string SettingsJson() =>
        File.ReadAllText(Path.Combine(TestApp.ConfigHome, "TormeRa", "settings.json"));

    [AvaloniaFact]
    public async Task Preferences_AreSavedAndUsedByTheNextLoad_AndANewLanguageOffersARestart()
    {
        using var folder = new TempFolder();
        // 51 files, one over the free version's cap, so the later load shows the free-version
        // notice.
        for (int i = 0; i < 51; i++) folder.File($"f{i}.txt", "words");
        var window = TestApp.OpenMainWindow();
        window.Click("BtnOptions");
        var dialog = await window.Dialog();

        // The first number box is the size limit, as the check of MaxFileSizeMb below confirms.
        dialog.GetLogicalDescendants().OfType<NumericUpDown>().First().Value = 7;
        dialog.GetLogicalDescendants().OfType<CheckBox>().First(c => (c.Content as string) == L("AvaloniaSearchFileNames")).IsChecked = true;
        var language = dialog.GetLogicalDescendants().OfType<ComboBox>().First(c => c.ItemsSource is IEnumerable<SupportedLanguage>);
        language.SelectedItem = SharedLocalizationManager.SupportedLanguages.Single(l => l.Code == "zh-CN");
        dialog.Click(L("AvaloniaOk"));

        // The restart prompt is the owned window other than the preferences dialog.
        var restart = await TestApp.WaitFor(() => window.OwnedWindows.FirstOrDefault(w => w != dialog));
        Assert.Contains(L("LanguageRestartMessage"), restart.Texts());
        // The settings are saved before the prompt, so cancelling the restart keeps them in
        // settings.json.
        restart.Click(L("AvaloniaCancel"));
        Assert.Contains("\"MaxFileSizeMb\": 7", SettingsJson());
        Assert.Contains("\"LanguageCode\": \"zh-CN\"", SettingsJson());
        Assert.Contains("\"SearchInFileNames\": true", SettingsJson());
        dialog.Close();
        window.Close();

        // The program started again takes the chosen language, in its menus, boxes and pages,
        // and the next load the size limit. A new process starts in English until settings are read.
        SharedLocalizationManager.Configure("en-US");
        // keepSettings reuses the saved settings, so the window reads zh-CN and shows Chinese
        // headers.
        window = TestApp.OpenMainWindow(keepSettings: true);
        Assert.Equal("文件", window.FindControl<MenuItem>("MenuFile")!.Header);
        Assert.Equal("相关性", window.FindControl<ComboBox>("ComboOrderBy")!.SelectionBoxItem);
        await window.Call("LoadFolderAsync", folder.Path, false);
        Assert.Equal(7, window.Field<FileLoader>("fileLoader").maxFileSizeMb);
        Assert.Contains(L("HtmlMaxFilesFreeVersionText"), window.ResultsPanel().Text);
        window.Close();
        // Expected texts come from the current language, so English is set again for the tests
        // that follow.
        SharedLocalizationManager.Configure("en-US");
    }

    [AvaloniaFact]
    public async Task ClearRecent_AfterConfirming_EmptiesTheRecentFolders()
    {
        using var folder = new TempFolder();
        folder.File("a.txt", "words");
        var window = TestApp.OpenMainWindow();
        await window.Call("LoadFolderAsync", folder.Path, false);
        // JSON escapes backslashes, so a Windows path appears in the file with each one doubled.
        Assert.Contains(folder.Path.Replace("\\", "\\\\"), SettingsJson());
        var cacheKey = window.Field<AvaloniaAppSettings>("_appSettings").RecentFolders[0].CacheKey;
        // The folder's cache files start with its cache key.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(TestApp.ConfigHome, "TormeRa"), cacheKey + "*"));

        // The call is not awaited, so the test can answer the confirmation dialog it opens.
        _ = window.Call("OnClearRecentClick", null, new RoutedEventArgs());
        var confirm = await window.Dialog();
        Assert.Contains(L("DialogClearRecentFoldersMessage"), confirm.Texts());
        confirm.Click(L("AvaloniaOk"));

        await TestApp.WaitUntil(() => window.Status() == L("AvaloniaStatusRecentFoldersCleared"));
        Assert.DoesNotContain(folder.Path.Replace("\\", "\\\\"), SettingsJson());
        // Clearing the recent folders also deletes their cache files.
        Assert.Empty(Directory.GetFiles(Path.Combine(TestApp.ConfigHome, "TormeRa"), cacheKey + "*"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ResetSettings_AsksFirst_AndCancelKeepsTheSettings()
    {
        var window = TestApp.OpenMainWindow();
        _ = window.Call("OnResetClick", null, new RoutedEventArgs());
        var confirm = await window.Dialog();
        Assert.Contains(L("AvaloniaResetSettingsMessage"), confirm.Texts());
        confirm.Click(L("AvaloniaCancel"));
        Assert.True(File.Exists(Path.Combine(TestApp.ConfigHome, "TormeRa", "settings.json")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Help_ShowsItsContents_AndASectionLinkScrollsToIt()
    {
        var window = TestApp.OpenMainWindow();
        window.Click("BtnHelpToolbar");

        // The results panel holds the help contents with the section links, and the context panel
        // holds the body with the anchors they point to.
        Assert.Contains("tormera://helpsection?target=section7", window.ResultsPanel().Text);
        Assert.Contains("<a id=\"section7\"></a><h2>Preferences</h2>", window.ContextPanel().Text);
        await window.Call("HandleHtmlLinkAsync", null, "tormera://helpsection?target=section7");
        Assert.Equal(L("AvaloniaStatusHelp"), window.Status());
        window.Close();
    }

    [AvaloniaFact]
    public void HelpPanel_KeepsIndentsAnchorsAndStyles_AndScrollsToTheWholeLastLine()
    {
        var panel = new TormeRaPlainTextResultPanel();
        var host = new Window { Width = 600, Height = 200, Content = panel };
        host.Show();
        // A table-of-contents link of class toc-2 with an id, a heading with a named anchor, and
        // 30 paragraphs, so the content is taller than the 200-pixel window.
        panel.SetHelpHtml("<a class='toc-2' id='sub' href='tormera://helpsection?target=s1'>Sub entry</a>" +
            "<h2><a name='top'></a>Heading</h2>" +
            string.Concat(Enumerable.Range(1, 30).Select(i => $"<p>Line {i}</p>")));
        // Runs the queued UI jobs so the panel lays out the help text before it is read.
        Dispatcher.UIThread.RunJobs();

        var surface = panel.GetVisualDescendants().First(v => v.GetType().Name == "PlainTextResultSurface");
        // Reads a private field, or a public property when no such field exists.
        object Get(object owner, string name) => (object)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(owner)
            ?? owner.GetType().GetProperty(name)!.GetValue(owner)!;
        var lines = ((Array)Get(surface, "_wrappedLines")).Cast<object>().ToList();
        string Text(int line) => (string)Get(lines[line], "Text");
        int Find(string id) => (int)surface.GetType().GetMethod("FindElementLine")!.Invoke(surface, new object[] { id })!;

        // The toc-2 class indents the entry by four spaces.
        Assert.Equal("    Sub entry", Text(Find("sub")));
        var heading = lines.First(l => (string)Get(l, "Text") == "Heading");
        // Every run of the heading line carries the Heading2 role.
        Assert.All(((Array)Get(heading, "Runs")).Cast<object>(), run => Assert.Equal("Heading2", Get(run, "Role").ToString()));

        var viewport = panel.Bounds.Height;
        var maxFirst = (int)surface.GetType().GetMethod("GetMaxFirstVisibleLine")!.Invoke(surface, new object[] { viewport })!;
        var height = surface.GetType().GetMethod("GetVisualLineHeight", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The lines from the deepest scroll position to the end fit the viewport, so scrolling to
        // the bottom shows the last line whole.
        Assert.True(lines.Skip(maxFirst).Sum(l => (double)height.Invoke(surface, new[] { l })!) <= viewport);
        host.Close();
    }

    [AvaloniaFact]
    public async Task About_ShowsTheVersionAndTheFreeEdition()
    {
        var window = TestApp.OpenMainWindow();
        _ = window.Call("OnAboutClick", null, new RoutedEventArgs());
        var about = await window.Dialog();
        Assert.Contains(L("AvaloniaVersionFormat", "7.5"), about.Texts());
        Assert.Contains(L("AboutFreeVersion"), about.Texts());
        window.Close();
    }

    [AvaloniaFact]
    public async Task License_ActivationAgainstTheStandIn_IsRefused_AndTheProgramStaysFree()
    {
        var (server, url) = LicenseServiceTests.StartStandIn();
        // Points activation at the local server; the finally block clears the variable and stops
        // the server, even when an assertion fails.
        Environment.SetEnvironmentVariable("TORMERA_ACTIVATION_URL", url);
        try
        {
            var window = TestApp.OpenMainWindow();
            window.Click("BtnLicenseToolbar");
            var dialog = await window.Dialog();
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "AAAA-BBBB-CCCC-DDDD";
            dialog.Click(L("AvaloniaActivate"));

            await TestApp.WaitUntil(() => dialog.Texts().Contains(L("LicenseKeyInvalidMessage")));
            // A refused key leaves the license level at 0 and writes no license file.
            Assert.Equal(0, window.Field<int>("appLicense"));
            Assert.False(File.Exists(Path.Combine(TestApp.ConfigHome, "TormeRa", "license.json")));
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORMERA_ACTIVATION_URL", null);
            server.Kill();
        }
    }

    [AvaloniaFact]
    public async Task UpdateCheck_ReadsTheFeed_UpToDate_Newer_OrNoFeed()
    {
        // Binding to port 0 gets a free port from the system; the listener is stopped so
        // HttpListener can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        // The server reads this variable for every request, so changing it between checks changes
        // the feed's answer.
        string answer = "7.5";
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var context = await feed.GetContextAsync();
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });

        // Each check opens a new window with the feed URL set, starts the update check without
        // awaiting it, and returns the texts of the dialog it opens.
        async Task<string> Check(string feedUrl)
        {
            Environment.SetEnvironmentVariable("TORMERA_UPDATE_URL", feedUrl);
            var window = TestApp.OpenMainWindow();
            _ = window.Call("CheckForUpdatesAsync");
            var texts = (await window.Dialog()).Texts();
            window.Close();
            return texts;
        }

        try
        {
            // A plain "7.5" is the current version, so the program reports it as up to date.
            Assert.Contains(L("LinuxUpdateLatestVersionMessage", "7.5"), await Check($"http://127.0.0.1:{port}/feed"));
            answer = "{\"version\": \"8.0\"}";
            // A JSON answer with a newer version gives the message with both versions.
            Assert.Contains(L("LinuxUpdateVersionInfo", "7.5", "8.0"), await Check($"http://127.0.0.1:{port}/feed"));
            feed.Stop();
            // With the feed stopped, only the fixed part of the error message is checked, since
            // its argument is the error text.
            Assert.Contains(L("UpdateCheckErrorMessage", "").Trim(), await Check($"http://127.0.0.1:{port}/feed"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORMERA_UPDATE_URL", null);
        }
    }
}
