using System.Text;
using NPOI.HSSF.UserModel;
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
        var path = folder.Zip("book.epub",
            ("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>"),
            ("OEBPS/content.opf", "<package><metadata><title xmlns=\"http://purl.org/dc/elements/1.1/\">Book Title</title></metadata>" +
                "<manifest><item id=\"a\" href=\"c++.xhtml\" media-type=\"application/xhtml+xml\"/>" +
                "<item id=\"b\" href=\"plain.xhtml\" media-type=\"application/xhtml+xml\"/></manifest>" +
                "<spine><itemref idref=\"a\"/><itemref idref=\"b\"/></spine></package>"),
            ("OEBPS/c++.xhtml", "<html><body><p>CppChapter</p></body></html>"),
            ("OEBPS/plain.xhtml", "<html><body><p>PlainChapter</p></body></html>"));

        var text = new EpubPackageReader(LogError).ReadText(path);

        Assert.Contains("CppChapter", text);
        Assert.True(text.IndexOf("CppChapter") < text.IndexOf("PlainChapter"));
    }

    [Fact]
    public void LegacyExcel_ReadsSheetCells()
    {
        using var folder = new TempFolder();
        var workbook = new HSSFWorkbook();
        workbook.CreateSheet("Budget").CreateRow(0).CreateCell(0).SetCellValue("Quarterly figures");
        using var stream = new MemoryStream();
        workbook.Write(stream);
        var path = folder.File("sheet.xls", stream.ToArray());

        var text = new LegacyExcelReader(LogError).ReadText(path);

        Assert.Contains("Quarterly figures", text);
    }

    [Fact]
    public void Mht_DecodesGb2312PartWithoutMojibake()
    {
        using var folder = new TempFolder();
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var body = Encoding.GetEncoding("gb2312").GetBytes("<html><body>中文测试</body></html>");
        var head = Encoding.ASCII.GetBytes("MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"b1\"\r\n\r\n--b1\r\n" +
            "Content-Type: text/html; charset=\"gb2312\"\r\nContent-Transfer-Encoding: 8bit\r\n\r\n");
        var tail = Encoding.ASCII.GetBytes("\r\n--b1--\r\n");
        var path = folder.File("page.mht", head.Concat(body).Concat(tail).ToArray());

        var text = new MhtReader(LogError).ReadText(path);

        Assert.Contains("中文测试", text);
    }

    [Fact]
    public void Ofd_ReadsPageTextObjects()
    {
        using var folder = new TempFolder();
        var path = folder.Zip("doc.ofd",
            ("OFD.xml", "<ofd:OFD xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:DocBody><ofd:DocRoot>Doc_0/Document.xml</ofd:DocRoot></ofd:DocBody></ofd:OFD>"),
            ("Doc_0/Document.xml", "<ofd:Document xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:Pages><ofd:Page ID=\"1\" BaseLoc=\"Pages/Page_0/Content.xml\"/></ofd:Pages></ofd:Document>"),
            ("Doc_0/Pages/Page_0/Content.xml", "<ofd:Page xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:Content><ofd:Layer>" +
                "<ofd:TextObject ID=\"2\" Boundary=\"10 10 100 10\" Size=\"4\"><ofd:TextCode X=\"0\" Y=\"4\">Invoice</ofd:TextCode></ofd:TextObject>" +
                "</ofd:Layer></ofd:Content></ofd:Page>"));

        Assert.Contains("Invoice", new OfdReader(LogError).ReadText(path));
    }

    [Fact]
    public void Xmind_ReadsSheetAndTopicTitles()
    {
        using var folder = new TempFolder();
        var path = folder.Zip("map.xmind", ("content.json",
            "[{\"title\":\"Sheet One\",\"rootTopic\":{\"title\":\"Central Idea\",\"children\":{\"attached\":[{\"title\":\"Branch Topic\"}]}}}]"));

        var text = new XmindReader(LogError).ReadText(path);

        Assert.Contains("Central Idea", text);
        Assert.Contains("Branch Topic", text);
    }

    [Fact]
    public void Odt_WritesTableCellTextOnce()
    {
        using var folder = new TempFolder();
        var path = folder.Zip("doc.odt", ("content.xml",
            "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
            "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\">" +
            "<office:body><office:text><text:p>Intro</text:p><table:table><table:table-row>" +
            "<table:table-cell><text:p>CellA</text:p></table:table-cell><table:table-cell><text:p>CellB</text:p></table:table-cell>" +
            "</table:table-row></table:table></office:text></office:body></office:document-content>"));

        var text = new OpenDocumentReader(LogError).ReadText(path);

        Assert.Equal(1, CountOf(text, "CellA"));
        Assert.Contains("Intro", text);
        Assert.Contains("CellB", text);
    }

    [Fact]
    public void Ods_ReadsSheetRows()
    {
        using var folder = new TempFolder();
        var path = folder.Zip("sheet.ods", ("content.xml",
            "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
            "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\">" +
            "<office:body><office:spreadsheet><table:table table:name=\"Stock\"><table:table-row>" +
            "<table:table-cell><text:p>Apples</text:p></table:table-cell><table:table-cell><text:p>42</text:p></table:table-cell>" +
            "</table:table-row></table:table></office:spreadsheet></office:body></office:document-content>"));

        var text = new OpenDocumentReader(LogError).ReadText(path);

        Assert.Contains("Stock", text);
        Assert.Contains("Apples", text);
    }

    [Fact]
    public void Pptx_ReadsSlideShapes()
    {
        var text = new OpenXmlPresentationReader(LogError).ReadText(TestDocuments.Path("slides.pptx"));

        Assert.Contains("Slide title text", text);
    }

    [Fact]
    public void Wps_SniffsExcelContainerAndHandsItToTheExcelReader()
    {
        using var folder = new TempFolder();
        var workbook = new HSSFWorkbook();
        workbook.CreateSheet("S").CreateRow(0).CreateCell(0).SetCellValue("WpsSheetText");
        using var stream = new MemoryStream();
        workbook.Write(stream);
        var path = folder.File("sheet.et", stream.ToArray());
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
        var capped = new PdfReader(LogError, maxPages: 1).ReadText(path);

        Assert.Contains("Second page words", all);
        Assert.Contains("First page words", capped);
        Assert.DoesNotContain("Second", capped);
    }

    [Fact]
    public void Caj_HoldingPdf_And_Kdh_AreReadThroughThePdfReader()
    {
        using var folder = new TempFolder();
        var pdf = TestDocuments.Pdf("Cnki article text");
        var key = Encoding.ASCII.GetBytes("FZHMEI");
        var kdh = new byte[254 + pdf.Length];
        Encoding.ASCII.GetBytes("KDH ").CopyTo(kdh, 0);
        for (int i = 0; i < pdf.Length; i++) kdh[254 + i] = (byte)(pdf[i] ^ key[i % key.Length]);
        var reader = new CajReader(new PdfReader(LogError), LogError);

        Assert.Contains("Cnki article text", reader.ReadText(folder.File("paper.caj", pdf)));
        Assert.Contains("Cnki article text", reader.ReadText(folder.File("paper.kdh", kdh)));
    }

    [Fact]
    public void Media_ReadsAudioTagsAndImageMetadata()
    {
        using var folder = new TempFolder();
        var wav = folder.File("song.wav", Wav());
        using (var tagged = TagLib.File.Create(wav))
        {
            tagged.Tag.Title = "Morning Song";
            tagged.Save();
        }
        var png = folder.File("dot.png", Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        var reader = new CoreMediaMetadataReader(".wav .mp3", ".mp4", ".png", LogError);

        Assert.Contains("Title: Morning Song", reader.ReadText(wav));
        Assert.Contains("Image Width: 1", reader.ReadText(png));
    }

    private static byte[] Wav()
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        var data = new byte[800];
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
        w.Flush();
        return stream.ToArray();
    }

    private static int CountOf(string text, string word)
    {
        int count = 0;
        for (int i = text.IndexOf(word); i >= 0; i = text.IndexOf(word, i + word.Length)) count++;
        return count;
    }
}
