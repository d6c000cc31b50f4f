/*
 * Runs the legacy binary readers for .doc, .ppt and WordPerfect files on sample and generated
 * files. The tests check the extracted text and the cap on text length. Damaged input must give
 * null and exactly one logged error per reader. A .wps file holding Word binary content must be
 * detected by that content and read through the doc reader.
 */
using System.Text;
using TormeRa.LegacyDocReader;
using TormeRa.Readers;

namespace TormeRa.Tests.Readers;

public class LegacyReaderTests
{
    /// <summary>
    /// Each test gets a new instance, so this list holds only the errors the readers log through
    /// LogError during that one test.
    /// </summary>
    private readonly List<string> _errors = new();
    private void LogError(string path, string message) => _errors.Add(path + ": " + message);

    [Fact]
    public void Doc_ReadsTheTextThroughThePieceTable_WithinTheTextLimit()
    {
        var text = new LegacyDocFileReader(LogError, 100, 20 * 1024 * 1024).ReadText(TestDocuments.Path("letter.doc"));
        // The third constructor argument caps the returned text; with 12 the result is exactly 12
        // characters long.
        var capped = new LegacyDocFileReader(LogError, 100, 12).ReadText(TestDocuments.Path("letter.doc"));

        Assert.Contains("this legacy letter mentions elephants.", text);
        Assert.Contains("Second paragraph about giraffes.", text);
        Assert.Equal(12, capped.Length);
        Assert.Empty(_errors);
    }

    [Fact]
    public void Ppt_ReadsSlidesAndNotes_WithoutMasterPlaceholders()
    {
        var text = new PowerPointBinaryReader(LogError).ReadText(TestDocuments.Path("slides.ppt"));

        Assert.Contains("Slide title text", text);
        Assert.Contains("Second slide body", text);
        Assert.Contains("Speaker note words", text);
        Assert.DoesNotContain("Click to edit", text);
    }

    [Fact]
    public void Wpd_ReadsDocumentTextWithoutCodes()
    {
        using var folder = new TempFolder();
        var path = TestDocuments.Wpd(folder, "report.wpd");

        var text = new WpdPlainTextReader(LogError).ReadText(path);

        Assert.Equal("Quarterly report" + Environment.NewLine + "Next line", text);
    }

    [Fact]
    public void DamagedFiles_AreLoggedAndGiveNull()
    {
        using var folder = new TempFolder();
        var junk = Encoding.ASCII.GetBytes("not an office file at all, just words");

        Assert.Null(new LegacyDocFileReader(LogError, 100, 1000).ReadText(folder.File("bad.doc", junk)));
        Assert.Null(new PowerPointBinaryReader(LogError).ReadText(folder.File("bad.ppt", junk)));
        Assert.Null(new WpdPlainTextReader(LogError).ReadText(folder.File("bad.wpd", junk)));
        // Three readers and three damaged files, so each failure must log exactly one error.
        Assert.Equal(3, _errors.Count);
    }

    [Fact]
    public void WpsInWord97Container_IsReadByTheDocReaderThroughWpsOfficeReader()
    {
        using var folder = new TempFolder();
        // The .doc bytes are saved under a .wps name, so the detector must go by the content, not
        // the extension.
        var path = folder.File("writer.wps", File.ReadAllBytes(TestDocuments.Path("letter.doc")));
        var doc = new LegacyDocFileReader(LogError, 100, 1000);
        var wps = CommonFileReaderFactory.CreateWpsOfficeReader(LogError, doc, new PowerPointBinaryReader(LogError));

        Assert.Equal(OfficeContainerKind.WordBinary, OfficeContainerDetector.Detect(path));
        Assert.Contains("giraffes", wps.ReadText(path));
    }
}
