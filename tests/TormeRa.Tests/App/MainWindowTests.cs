/*
 * Checks that a new main window shows the welcome page and a free-version title carrying the
 * program's version.
 */
using Avalonia.Headless.XUnit;

namespace TormeRa.Tests.App;

public class MainWindowTests
{
    [AvaloniaFact]
    public void TheMainWindowOpensWithTheHomePage()
    {
        var window = TestApp.OpenMainWindow();

        Assert.Contains("Welcome to TormeRa 7.5", window.ResultsPanel().Text);
        Assert.Equal("TormeRa 7.5 - Free version", window.Title);
        window.Close();
    }
}
