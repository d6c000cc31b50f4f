/*
 * Runs FolderTextLoader over temporary folders with the reader registry assembled as
 * ProgramRegistry shows, and checks the LoadResult. The tests cover text read from each supported
 * file type, the caps for the free version and for MaxFiles, cancellation, reuse of earlier text
 * for unchanged files, length and size limits, and error counting. Every reader and the loader
 * report errors into a single list, and the first test expects that list to stay empty. Options
 * starts from every file type switched on and generous limits; each test then changes only what it
 * checks.
 */
using System.Text;
using TormeRa.LegacyDocReader;
using TormeRa.Loading;
using TormeRa.Readers;

namespace TormeRa.Tests.Loading;

public class FolderTextLoaderTests
{
    /// <summary>
    /// Space-separated extensions handed both to the reader factory and to the enumeration options,
    /// so the readers and the file listing agree on which files count as text.
    /// </summary>
    private const string TextExtensions = " .txt .md .csv .html ";
    private readonly List<string> _errors = new();

    /// <summary>The registry in the order the program's FileLoader builds it.</summary>
    internal static FileReaderRegistry ProgramRegistry(Action<string, string> logError, int maxPdfPages = 0)
    {
        // The base readers come first; WordPerfect, the legacy doc and ppt readers and the WPS
        // reader are added after them.
        var readers = CommonFileReaderFactory.CreateBaseReaders(TextExtensions, 100, logError, _ => { }, maxPdfPages);
        var doc = new LegacyDocFileReader(logError, 100, 20 * 1024 * 1024);
        var ppt = new PowerPointBinaryReader(logError);
        readers.Add(new WpdPlainTextReader(logError));
        readers.Add(doc);
        readers.Add(ppt);
        // The WPS reader is built on the same doc and ppt readers, which is why a copy of
        // letter.doc renamed to writer.wps yields the same text.
        readers.Add(CommonFileReaderFactory.CreateWpsOfficeReader(logError, doc, ppt));
        return new FileReaderRegistry(readers);
    }

    /// <summary>
    /// Reader errors and loader errors go to one list. The lock keeps that list whole if reports
    /// arrive from more than one thread.
    /// </summary>
    private FolderTextLoader Loader() => new(ProgramRegistry((p, m) => { lock (_errors) _errors.Add(p + ": " + m); }), (p, m) => { lock (_errors) _errors.Add(p + ": " + m); }, _ => { });

    /// <summary>
    /// MaxFiles is set far above any test folder, and both size limits are 100 MB. The tests that
    /// need lower values change them on the returned object.
    /// </summary>
    private static FolderLoadOptions Options(string folder, bool free = false) => new()
    {
        FolderPath = folder,
        MaxFiles = 10_000_000,
        IsFreeVersion = free,
        FileEnumerationOptions = AllTypes(),
        FileSizeLimits = new FileSizeLimitOptions { MaxDefaultFileSizeMb = 100, MaxPdfFileSizeMb = 100 }
    };

    internal static FileEnumerationOptions AllTypes() => new()
    {
        IncludeSubfolders = true, IncludeText = true, IncludeRtf = true, IncludePdf = true, IncludeDoc = true,
        IncludeDocx = true, IncludeXls = true, IncludeXlsx = true, IncludePpt = true, IncludePptx = true,
        IncludeOdt = true, IncludeOds = true, IncludeEmailFiles = true, IncludeWpd = true, IncludeEpub = true,
        IncludeWpsWriter = true, IncludeWpsSpreadsheet = true, IncludeWpsPresentation = true, IncludeOfd = true,
        IncludeXmind = true, IncludeCnki = true, IncludeAudio = true, IncludeVideo = true, IncludeImage = true,
        TextFileExtensions = TextExtensions
    };

    /// <summary>
    /// One file of each offered type, plus an RTF file in a subfolder: 22 files in all. Each assert
    /// looks for a known phrase in the text of its file.
    /// </summary>
    [Fact]
    public void Load_ReadsEveryOfferedTypeWithItsReader()
    {
        using var folder = new TempFolder();
        folder.File("notes.txt", "plain words in a text file");
        folder.File("letter.rtf", @"{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}\f0\pard Rich text words.\par}");
        folder.File("report.pdf", TestDocuments.Pdf("portable document words"));
        folder.File("mail.eml", "From: Ann <ann@example.org>\r\nTo: Bob <bob@example.org>\r\nSubject: Lunch plans\r\n" +
            "Content-Type: text/plain; charset=utf-8\r\n\r\nMeet at noon <https://example.org/x>\r\n");
        File.Copy(TestDocuments.Path("letter.docx"), Path.Combine(folder.Path, "letter.docx"));
        File.Copy(TestDocuments.Path("book.xlsx"), Path.Combine(folder.Path, "book.xlsx"));
        File.Copy(TestDocuments.Path("letter.doc"), Path.Combine(folder.Path, "letter.doc"));
        File.Copy(TestDocuments.Path("letter.doc"), Path.Combine(folder.Path, "writer.wps"));
        File.Copy(TestDocuments.Path("slides.ppt"), Path.Combine(folder.Path, "slides.ppt"));
        File.Copy(TestDocuments.Path("slides.pptx"), Path.Combine(folder.Path, "slides.pptx"));
        TestDocuments.Epub(folder, "book.epub");
        TestDocuments.Xls(folder, "sheet.xls", "Quarterly figures");
        TestDocuments.Mht(folder, "page.mht");
        TestDocuments.Ofd(folder, "doc.ofd");
        TestDocuments.Xmind(folder, "map.xmind");
        TestDocuments.Odt(folder, "doc.odt");
        TestDocuments.Ods(folder, "sheet.ods");
        TestDocuments.Wav(folder, "song.wav", "Morning Song");
        TestDocuments.Png(folder, "dot.png");
        TestDocuments.Wpd(folder, "report.wpd");
        folder.File("paper.kdh", TestDocuments.Kdh(TestDocuments.Pdf("Cnki article text")));
        folder.File(Path.Combine("sub", "nested.rtf"), @"{\rtf1\ansi Nested words.\par}");

        var result = Loader().Load(Options(folder.Path), null, CancellationToken.None);
        // Finds a file by name alone, so no two test files may share a name, even in different
        // folders.
        string Text(string name) => result.Files.Single(f => Path.GetFileName(f.filePath) == name).fileContent;

        Assert.Empty(_errors);
        Assert.Equal(22, result.TotalFiles);
        Assert.Equal(22, result.Files.Count);
        Assert.Contains("plain words", Text("notes.txt"));
        Assert.Contains("Rich text words", Text("letter.rtf"));
        Assert.Contains("portable document words", Text("report.pdf"));
        Assert.Contains("Lunch plans", Text("mail.eml"));
        // The mail text keeps the subject but has no link in it.
        Assert.DoesNotContain("https://", Text("mail.eml"));
        Assert.Contains("elephants", Text("letter.docx"));
        Assert.Contains("Pineapples", Text("book.xlsx"));
        Assert.Contains("elephants", Text("letter.doc"));
        Assert.Contains("elephants", Text("writer.wps"));
        Assert.Contains("Slide title text", Text("slides.ppt"));
        Assert.Contains("Slide title text", Text("slides.pptx"));
        Assert.Contains("CppChapter", Text("book.epub"));
        Assert.Contains("Quarterly figures", Text("sheet.xls"));
        Assert.Contains("中文测试", Text("page.mht"));
        Assert.Contains("Invoice", Text("doc.ofd"));
        Assert.Contains("Central Idea", Text("map.xmind"));
        Assert.Contains("CellA", Text("doc.odt"));
        Assert.Contains("Apples", Text("sheet.ods"));
        Assert.Contains("Morning Song", Text("song.wav"));
        Assert.Contains("Image Width", Text("dot.png"));
        Assert.Contains("Quarterly report", Text("report.wpd"));
        Assert.Contains("Cnki article text", Text("paper.kdh"));
        Assert.Contains("Nested words", Text("nested.rtf"));
        Assert.False(result.Cancelled);
        // The elapsed time is expected as digits, a point and one more digit, as in "0.3".
        Assert.Matches(@"^\d+\.\d$", result.ElapsedTime);
    }

    [Fact]
    public void FreeVersion_ReadsAtMostFiftyFiles_AndSaysSo()
    {
        using var folder = new TempFolder();
        // With 53 files, the free load reads 50 and sets the limit flag. TotalFiles still counts
        // all 53, and the full load reads them all.
        for (int i = 0; i < 53; i++) folder.File($"f{i}.txt", "word " + i);

        var free = Loader().Load(Options(folder.Path, free: true), null, CancellationToken.None);
        var full = Loader().Load(Options(folder.Path, free: false), null, CancellationToken.None);

        Assert.True(free.FreeVersionLimitReached);
        Assert.Equal(50, free.Files.Count);
        Assert.Equal(53, free.TotalFiles);
        Assert.False(full.FreeVersionLimitReached);
        Assert.Equal(53, full.Files.Count);
    }

    [Fact]
    public void MaxFiles_CutsTheListAndSetsTheFlag()
    {
        using var folder = new TempFolder();
        for (int i = 0; i < 12; i++) folder.File($"f{i}.txt", "word");
        var options = Options(folder.Path);
        // Twelve files with a limit of 10 keep 10 and set MaxFilesReached.
        options.MaxFiles = 10;

        var result = Loader().Load(options, null, CancellationToken.None);

        Assert.True(result.MaxFilesReached);
        Assert.Equal(10, result.Files.Count);
    }

    [Fact]
    public void Cancellation_ReturnsACancelledResult()
    {
        using var folder = new TempFolder();
        folder.File("a.txt", "word");
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before Load starts, so the result is marked cancelled and holds
        // no files.
        cancel.Cancel();

        var result = Loader().Load(Options(folder.Path), null, cancel.Token);

        Assert.True(result.Cancelled);
        Assert.Empty(result.Files);
    }

    [Fact]
    public void ReusePreviousFiles_KeepsTheTextOfUnchangedFilesOnly()
    {
        using var folder = new TempFolder();
        var same = folder.File("same.txt", "current same");
        var changed = folder.File("changed.txt", "current changed");
        var options = Options(folder.Path);
        // The earlier entry for same.txt carries the file's current write time, so its cached text
        // is reused. The entry for changed.txt is 5 minutes older, so that file is read again,
        // giving a reuse count of 1.
        options.PreviousFiles = new List<FileData>
        {
            new(same, "cached same", File.GetLastWriteTime(same)),
            new(changed, "cached changed", File.GetLastWriteTime(changed).AddMinutes(-5))
        };
        options.ReusePreviousFiles = true;

        var result = Loader().Load(options, null, CancellationToken.None);

        Assert.Equal(1, result.ReusedFilesCount);
        Assert.Equal("cached same", result.Files.Single(f => f.filePath == same).fileContent);
        Assert.Equal("current changed", result.Files.Single(f => f.filePath == changed).fileContent);
    }

    [Fact]
    public void LongText_IsTruncated_AndOversizedFilesAreSkipped()
    {
        using var folder = new TempFolder();
        // long.txt holds 500 characters and is cut to the limit of 100. big.txt is 2 MB plus 10
        // bytes, above the 1 MB limit, so it is skipped and only long.txt remains.
        folder.File("long.txt", new string('x', 500));
        folder.File("big.txt", new byte[2 * 1024 * 1024 + 10].Select(_ => (byte)'y').ToArray());
        var options = Options(folder.Path);
        options.MaxExtractedTextLength = 100;
        options.FileSizeLimits.MaxDefaultFileSizeMb = 1;

        var result = Loader().Load(options, null, CancellationToken.None);

        Assert.Equal(1, result.OutputLimitTruncatedCount);
        Assert.Equal(100, result.Files.Single().fileContent.Length);
    }

    [Fact]
    public void AFileThatFailsCountsAsAnError_AndTheLoadGoesOn()
    {
        using var folder = new TempFolder();
        // A .docx that is not a zip package makes its reader fail. The load counts one error,
        // still reads fine.txt, and counts both files as processed.
        folder.File("broken.docx", "this is not a zip package");
        folder.File("fine.txt", "fine words");
        var reports = new List<FolderLoadProgress>();

        var result = Loader().Load(Options(folder.Path), new SyncProgress(reports), CancellationToken.None);

        Assert.Equal(1, result.ErrorCount);
        Assert.Equal("fine words", result.Files.Single().fileContent);
        Assert.Equal(2, result.FilesProcessed);
        Assert.Equal(100, reports.Last().Percent);
        Assert.All(reports, r => Assert.InRange(r.Percent, 0, 100));
    }

    /// <summary>
    /// Adds each report straight to the list on the calling thread. Progress&lt;T&gt; would post
    /// its callbacks elsewhere, and they might land after Load returns and the asserts run.
    /// </summary>
    private sealed class SyncProgress(List<FolderLoadProgress> reports) : IProgress<FolderLoadProgress>
    {
        public void Report(FolderLoadProgress value) { lock (reports) reports.Add(value); }
    }
}

