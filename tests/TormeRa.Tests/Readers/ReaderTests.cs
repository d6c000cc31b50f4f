/*
 * Runs each format reader on a small file, either built by TestDocuments or taken from the data
 * folder, and checks the result for known words. Every reader takes LogError as its error
 * callback. Some tests also check routing: WPS files go by their detected container kind, and CAJ
 * and KDH files go through the PDF reader. Another test checks the PDF page cap.
 */
using System.Text;
using TormeRa.Readers;

namespace TormeRa.Tests.Readers;

public class ReaderTests
{
    private readonly List<string> _errors = new();
    private void LogError(string path, string message) => _errors.Add(path + ": " + message);

    [Fact]
    public void Epub_ReadsChaptersInSpineOrder_IncludingOneWhoseNameHoldsPlus()
    {
        using var folder = new TempFolder();

        var text = new EpubPackageReader(LogError).ReadText(TestDocuments.Epub(folder, "book.epub"));

        Assert.Contains("CppChapter", text);
        // The spine lists the c++.xhtml chapter first; if PlainChapter were missing, IndexOf would
        // give -1 and this check would fail too.
        Assert.True(text.IndexOf("CppChapter") < text.IndexOf("PlainChapter"));
    }

    [Fact]
    public void LegacyExcel_ReadsSheetCells()
    {
        using var folder = new TempFolder();

        // The text is the workbook's only cell, A1 of the Budget sheet.
        Assert.Contains("Quarterly figures", new LegacyExcelReader(LogError).ReadText(TestDocuments.Xls(folder, "sheet.xls", "Quarterly figures")));
    }

    [Fact]
    public void Mht_DecodesGb2312PartWithoutMojibake()
    {
        using var folder = new TempFolder();

        // The characters are stored as GB2312 bytes, so they come out right only if the part's
        // declared charset is used to decode them.
        Assert.Contains("中文测试", new MhtReader(LogError).ReadText(TestDocuments.Mht(folder, "page.mht")));
    }

    [Fact]
    public void Ofd_ReadsPageTextObjects()
    {
        using var folder = new TempFolder();

        Assert.Contains("Invoice", new OfdReader(LogError).ReadText(TestDocuments.Ofd(folder, "doc.ofd")));
    }

    [Fact]
    public void Xmind_ReadsSheetAndTopicTitles()
    {
        using var folder = new TempFolder();

        var text = new XmindReader(LogError).ReadText(TestDocuments.Xmind(folder, "map.xmind"));

        Assert.Contains("Central Idea", text);
        Assert.Contains("Branch Topic", text);
    }

    [Fact]
    public void Odt_WritesTableCellTextOnce()
    {
        using var folder = new TempFolder();

        var text = new OpenDocumentReader(LogError).ReadText(TestDocuments.Odt(folder, "doc.odt"));

        // Splitting on CellA gives one more piece than there are occurrences, so 1 means the cell
        // text appears exactly once.
        Assert.Equal(1, text.Split("CellA").Length - 1);
        Assert.Contains("Intro", text);
        Assert.Contains("CellB", text);
    }

    [Fact]
    public void Ods_ReadsSheetRows()
    {
        using var folder = new TempFolder();

        var text = new OpenDocumentReader(LogError).ReadText(TestDocuments.Ods(folder, "sheet.ods"));

        // Stock is the sheet's name attribute, not cell text.
        Assert.Contains("Stock", text);
        Assert.Contains("Apples", text);
    }

    [Fact]
    public void Pptx_ReadsSlideShapes()
    {
        Assert.Contains("Slide title text", new OpenXmlPresentationReader(LogError).ReadText(TestDocuments.Path("slides.pptx")));
    }

    [Fact]
    public void Wps_SniffsExcelContainerAndHandsItToTheExcelReader()
    {
        using var folder = new TempFolder();
        // The .et file holds binary .xls content, so the reader must pick a reader from the
        // container kind and not from the extension.
        var path = TestDocuments.Xls(folder, "sheet.et", "WpsSheetText");
        // Only the Excel reader slot is filled; every other reader argument is null.
        var reader = new WpsOfficeReader(LogError, null, new LegacyExcelReader(LogError), null, null, null, null);

        Assert.Equal(OfficeContainerKind.ExcelBinary, OfficeContainerDetector.Detect(path));
        Assert.Contains("WpsSheetText", reader.ReadText(path));
    }

    [Fact]
    public void Pdf_ReadsEveryPage_OrOnlyTheCappedPages()
    {
        using var folder = new TempFolder();
        var path = folder.File("doc.pdf", TestDocuments.Pdf("First page words", "Second page words"));

        var all = new PdfReader(LogError).ReadText(path);
        // maxPages: 1 limits reading to the first page; the check below for just "Second" is
        // broader than that page's phrase.
        var capped = new PdfReader(LogError, maxPages: 1).ReadText(path);

        Assert.Contains("Second page words", all);
        Assert.Contains("First page words", capped);
        Assert.DoesNotContain("Second", capped);
    }

    [Fact]
    public void Caj_HoldingPdf_Kdh_And_BareObjects_AreReadThroughThePdfReader()
    {
        using var folder = new TempFolder();
        var pdf = TestDocuments.Pdf("Cnki article text");
        // The same text must come out of three inputs: a .caj that is a plain PDF, the PDF wrapped
        // as KDH, and bare PDF objects after a CAJ header.
        var reader = new CajReader(new PdfReader(LogError), LogError);

        Assert.Contains("Cnki article text", reader.ReadText(folder.File("paper.caj", pdf)));
        Assert.Contains("Cnki article text", reader.ReadText(folder.File("paper.kdh", TestDocuments.Kdh(pdf))));
        Assert.Contains("Cnki article text", reader.ReadText(folder.File("bare.caj", TestDocuments.Caj("Cnki article text"))));
    }

    [Fact]
    public void Media_ReadsAudioTagsAndImageMetadata()
    {
        using var folder = new TempFolder();
        // Extensions are passed as space-separated lists; .wav is in the first list and .png in
        // the third.
        var reader = new CoreMediaMetadataReader(".wav .mp3", ".mp4", ".png", LogError);

        Assert.Contains("Title: Morning Song", reader.ReadText(TestDocuments.Wav(folder, "song.wav", "Morning Song")));
        Assert.Contains("Image Width: 1", reader.ReadText(TestDocuments.Png(folder, "dot.png")));
    }
}
