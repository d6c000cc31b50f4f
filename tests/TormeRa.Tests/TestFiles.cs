/*
 * Builds the small input files the reader tests run on. TempFolder gives each test its own
 * temporary folder and writes plain files or zip packages into it, then deletes the folder on
 * Dispose. TestDocuments builds format samples in memory: PDF through PdfPig, XLS through NPOI,
 * WAV tagged through TagLib, and hand-assembled MHT, WordPerfect, CAJ and KDH bytes. It either
 * writes them through a TempFolder or returns the bytes for the caller to write. Path points at
 * the prebuilt samples in the data folder beside the test binaries.
 */
using System.IO.Compression;
using System.Text;
using NPOI.HSSF.UserModel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TormeRa.Tests;

/// <summary>A temporary folder that the test fills with small files and that goes away after it.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp folder when
    /// the instance is created.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("tormera-test-").FullName;

    /// <summary>
    /// Encoding.UTF8.GetBytes adds no byte-order mark.
    /// </summary>
    public string File(string name, string text) => File(name, Encoding.UTF8.GetBytes(text));

    public string File(string name, byte[] bytes)
    {
        var path = System.IO.Path.Combine(Path, name);
        // Creates any subfolders named in name, e.g. "sub/a.txt"; for a plain name this is the
        // folder itself, which already exists.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A zip package of text entries, as EPUB, ODF, OFD and XMind files are.</summary>
    public string Zip(string name, params (string Entry, string Text)[] entries)
    {
        var path = System.IO.Path.Combine(Path, name);
        // The archive must be disposed before the path is returned, because the zip's central
        // directory is written on disposal.
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (entry, text) in entries)
            {
                // Create mode allows only one open entry stream at a time, so each writer is
                // disposed at the end of its iteration before the next entry is made;
                // UTF8Encoding(false) writes no byte-order mark.
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }
        return path;
    }

    public void Dispose()
    {
        // Removes the folder and everything in it; an IOException from the delete is ignored so
        // that cleanup does not fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

public static class TestDocuments
{
    /// <summary>A PDF with one line of text on each page.</summary>
    public static byte[] Pdf(params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        // One standard-14 Helvetica font is shared by all pages, and such a font needs no embedded
        // font data.
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            // Each string becomes its own A4 page, drawn at 12 points at (40, 700), measured from
            // the bottom-left corner.
            builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(40, 700), font);
        }
        return builder.Build();
    }

    public static string Path(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>
    /// container.xml names the package file. The manifest hrefs are relative to that file's OEBPS
    /// folder, and the spine puts item a (c++.xhtml) before b.
    /// </summary>
    public static string Epub(TempFolder folder, string name) => folder.Zip(name,
        ("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>"),
        ("OEBPS/content.opf", "<package><metadata><title xmlns=\"http://purl.org/dc/elements/1.1/\">Book Title</title></metadata>" +
            "<manifest><item id=\"a\" href=\"c++.xhtml\" media-type=\"application/xhtml+xml\"/>" +
            "<item id=\"b\" href=\"plain.xhtml\" media-type=\"application/xhtml+xml\"/></manifest>" +
            "<spine><itemref idref=\"a\"/><itemref idref=\"b\"/></spine></package>"),
        ("OEBPS/c++.xhtml", "<html><body><p>CppChapter</p></body></html>"),
        ("OEBPS/plain.xhtml", "<html><body><p>PlainChapter</p></body></html>"));

    public static string Xls(TempFolder folder, string name, string text)
    {
        // HSSFWorkbook writes the binary .xls format.
        var workbook = new HSSFWorkbook();
        workbook.CreateSheet("Budget").CreateRow(0).CreateCell(0).SetCellValue(text);
        using var stream = new MemoryStream();
        workbook.Write(stream);
        return folder.File(name, stream.ToArray());
    }

    /// <summary>A saved page whose HTML part is in GB2312.</summary>
    public static string Mht(TempFolder folder, string name)
    {
        // Code-page encodings such as GB2312 are not built into .NET Core, so the provider is
        // registered before GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var body = Encoding.GetEncoding("gb2312").GetBytes("<html><body>中文测试</body></html>");
        // The headers and boundary lines are ASCII. The HTML part is raw GB2312 bytes, declared by
        // its charset and 8bit transfer encoding. The closing "--b1--" ends the multipart body.
        var head = Encoding.ASCII.GetBytes("MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"b1\"\r\n\r\n--b1\r\n" +
            "Content-Type: text/html; charset=\"gb2312\"\r\nContent-Transfer-Encoding: 8bit\r\n\r\n");
        return folder.File(name, head.Concat(body).Concat(Encoding.ASCII.GetBytes("\r\n--b1--\r\n")).ToArray());
    }

    /// <summary>
    /// The chain runs from OFD.xml, through DocRoot to Doc_0/Document.xml, then through the page's
    /// BaseLoc, resolved against Doc_0, to Content.xml, which holds the TextCode text.
    /// </summary>
    public static string Ofd(TempFolder folder, string name) => folder.Zip(name,
        ("OFD.xml", "<ofd:OFD xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:DocBody><ofd:DocRoot>Doc_0/Document.xml</ofd:DocRoot></ofd:DocBody></ofd:OFD>"),
        ("Doc_0/Document.xml", "<ofd:Document xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:Pages><ofd:Page ID=\"1\" BaseLoc=\"Pages/Page_0/Content.xml\"/></ofd:Pages></ofd:Document>"),
        ("Doc_0/Pages/Page_0/Content.xml", "<ofd:Page xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:Content><ofd:Layer>" +
            "<ofd:TextObject ID=\"2\" Boundary=\"10 10 100 10\" Size=\"4\"><ofd:TextCode X=\"0\" Y=\"4\">Invoice</ofd:TextCode></ofd:TextObject>" +
            "</ofd:Layer></ofd:Content></ofd:Page>"));

    /// <summary>
    /// content.json is an array of sheets; each sheet has a rootTopic whose children.attached list
    /// holds its subtopics.
    /// </summary>
    public static string Xmind(TempFolder folder, string name) => folder.Zip(name, ("content.json",
        "[{\"title\":\"Sheet One\",\"rootTopic\":{\"title\":\"Central Idea\",\"children\":{\"attached\":[{\"title\":\"Branch Topic\"}]}}}]"));

    /// <summary>
    /// The office, text and table namespaces, shared by both ODF content files.
    /// </summary>
    private const string OdfNamespaces = "xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
        "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\"";

    /// <summary>A text document: a paragraph, then a table of two cells.</summary>
    public static string Odt(TempFolder folder, string name) => folder.Zip(name, ("content.xml",
        "<office:document-content " + OdfNamespaces + "><office:body><office:text><text:p>Intro</text:p><table:table><table:table-row>" +
        "<table:table-cell><text:p>CellA</text:p></table:table-cell><table:table-cell><text:p>CellB</text:p></table:table-cell>" +
        "</table:table-row></table:table></office:text></office:body></office:document-content>"));

    /// <summary>
    /// The table's name, Stock, is an attribute, and its only row holds Apples and 42.
    /// </summary>
    public static string Ods(TempFolder folder, string name) => folder.Zip(name, ("content.xml",
        "<office:document-content " + OdfNamespaces + "><office:body><office:spreadsheet><table:table table:name=\"Stock\"><table:table-row>" +
        "<table:table-cell><text:p>Apples</text:p></table:table-cell><table:table-cell><text:p>42</text:p></table:table-cell>" +
        "</table:table-row></table:table></office:spreadsheet></office:body></office:document-content>"));

    /// <summary>A short silent WAV file whose title tag is set through TagLib.</summary>
    public static string Wav(TempFolder folder, string name, string title)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.ASCII, true))
        {
            // 800 zero bytes of sample data; at 8000 one-byte samples a second, this is 0.1 s of
            // audio.
            var data = new byte[800];
            // The RIFF size counts everything after its own field: 4 bytes for WAVE, 24 for the
            // fmt chunk, 8 for the data chunk header, plus the data, so 36 + 800 = 836.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            // A 16-byte fmt chunk: PCM (1), one channel, 8000 samples a second, 8000 bytes a
            // second, block align 1, 8 bits a sample.
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
        }
        var path = folder.File(name, stream.ToArray());
        // TagLib opens the written file and saves the title tag into it, so the returned file
        // already carries the tag.
        using var tagged = TagLib.File.Create(path);
        tagged.Tag.Title = title;
        tagged.Save();
        return path;
    }

    /// <summary>
    /// The base64 text is written as is; the media test expects this image to report a width of 1.
    /// </summary>
    public static string Png(TempFolder folder, string name) => folder.File(name, Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));

    /// <summary>A WordPerfect 6 document: "Quarterly report", a formatting group, a hard return, "Next line".</summary>
    public static string Wpd(TempFolder folder, string name)
    {
        var header = new byte[16];
        new byte[] { 0xFF, (byte)'W', (byte)'P', (byte)'C' }.CopyTo(header, 0);
        // The int 16 at byte 4 equals the header length, and the body is appended right after the
        // header.
        BitConverter.GetBytes(16).CopyTo(header, 4);
        header[8] = 1; header[9] = 0x0A; header[10] = 2;
        var body = new List<byte>();
        body.AddRange(Encoding.ASCII.GetBytes("Quarterly"));
        body.Add(0x80);
        body.AddRange(Encoding.ASCII.GetBytes("report"));
        body.AddRange(new byte[] { 0xD4, 0x1B, 0x08, 0x00, 0x41, 0x42, 0x1B, 0xD4 });
        body.Add(0xCC);
        body.AddRange(Encoding.ASCII.GetBytes("Next line"));
        return folder.File(name, header.Concat(body).ToArray());
    }

    /// <summary>A CAJ file: the magic, an offset chain at byte 20, then bare PDF objects whose
    /// page names a /Parent (4) above every object there.</summary>
    public static byte[] Caj(string text)
    {
        // A PDF content stream that draws the text with font F1 at (40, 700). The text goes in
        // unescaped, so it must not hold parentheses or backslashes.
        var content = "BT /F1 12 Tf 40 700 Td (" + text + ") Tj ET";
        // /Length is content.Length, which equals the byte count as long as the text is ASCII.
        var objects = "1 0 obj\r\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>\r\nendobj\r\n" +
            "2 0 obj\r\n<< /Length " + content.Length + " >>\r\nstream\r\n" + content + "\r\nendstream\r\nendobj\r\n" +
            "3 0 obj\r\n<< /Type /Page /Parent 4 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 1 0 R >> >> /Contents 2 0 R >>\r\nendobj\r\n";
        // 28 bytes: "CAJ" at 0, then the value 24 at byte 20. That value points at byte 24, which
        // holds 28, the offset where the objects start, right after this header.
        var caj = new byte[28];
        Encoding.ASCII.GetBytes("CAJ").CopyTo(caj, 0);
        BitConverter.GetBytes(24).CopyTo(caj, 20);
        BitConverter.GetBytes(28).CopyTo(caj, 24);
        return caj.Concat(Encoding.ASCII.GetBytes(objects)).ToArray();
    }

    /// <summary>A KDH file: a 254-byte header, then the PDF XORed with "FZHMEI".</summary>
    public static byte[] Kdh(byte[] pdf)
    {
        var key = Encoding.ASCII.GetBytes("FZHMEI");
        // The 254-byte header holds only the "KDH " tag at its start, and zeros after it.
        var kdh = new byte[254 + pdf.Length];
        Encoding.ASCII.GetBytes("KDH ").CopyTo(kdh, 0);
        // The key repeats every 6 bytes: byte i of the PDF is XORed with key[i % 6], so byte 7
        // uses key[1].
        for (int i = 0; i < pdf.Length; i++) kdh[254 + i] = (byte)(pdf[i] ^ key[i % key.Length]);
        return kdh;
    }
}
