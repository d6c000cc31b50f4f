/*
 * Extracts text from documents, either everything under a folder or an explicit list of paths, by
 * driving a TormeRa FolderTextLoader with a reader registry and enumeration options built from
 * this object's public include flags and size caps. Each load first resets the counters and the
 * shared file list. It then forwards progress reports into the counters until the loader returns,
 * and finally copies the result's counts, flags, elapsed time and files back onto the fields.
 * SetCachedFolderState and SetCachedFilesLoadedCount restore counters without loading anything.
 * All logging appends timestamped lines to the file at logFile and discards any write failure.
 */
using TormeRa;
using TormeRa.Loading;
using TormeRa.Readers;
using TormeRa.LegacyDocReader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FileEnumerationOptions = TormeRa.FileEnumerationOptions;

namespace ValsaTec
{
    public class FileLoader
    {
        private const int FullVersionMaxFiles = 10_000_000;
        private const int FreeVersionFileLimit = 50;
        private const int DefaultMaxFileSizeMb = 100;
        private readonly int _logAllTexts = 0;
        /// <summary>
        /// Holds 1 when the last load hit the file cap and 0 otherwise, and is exposed unchanged
        /// through MaxFilesReached.
        /// </summary>
        private int _maxFilesReached;
        private bool _isFullVersion;

        /// <summary>
        /// Sent to the loader as MaxFiles; ApplyLicenseState sets it back to the full cap for both
        /// licence states.
        /// </summary>
        public int maxFiles = FullVersionMaxFiles;
        public int filesCount;
        public int FilesProcessedCount { get; private set; }
        public int MaxFilesReached => _maxFilesReached;
        public string ElapsedTime => elapsedTime;
        public bool WasLastLoadCancelled { get; private set; }
        public string logFile;
        public bool includeSubfolders = true;
        public bool includeTextFiles = true;
        public bool includeRtfFiles = true;
        public bool includeDocFiles = true;
        public bool includeDocxFiles = true;
        public bool includeXlsFiles = true;
        public bool includeXlsxFiles = true;
        public bool includePptFiles = true;
        public bool includePptxFiles = true;
        public bool includeOdtFiles = true;
        public bool includeOdsFiles = true;
        public bool includeWpdFiles = true;
        public bool includePdfFiles = true;
        public bool includeWordFiles = true;
        public bool includeEmailFiles = true;
        public bool includeEpubFiles = true;
        public bool includeWpsWriterFiles = true;
        public bool includeWpsSpreadsheetFiles = true;
        public bool includeWpsPresentationFiles = true;
        public bool includeOfdFiles = true;
        public bool includeXmindFiles = true;
        public bool includeCnkiFiles = true;
        public bool includeAudioFiles = true;
        public bool includeVideoFiles = true;
        public bool includeImageFiles = true;
        public bool includeMediaFiles = true;
        public bool isFreeVersionLimitReached = false;
        /// <summary>
        /// Megabyte caps passed to the loader per load: maxFileSizeMb as the default limit, and to
        /// the legacy .doc reader, while maxPdfSizeMb applies to PDFs.
        /// </summary>
        public int maxFileSizeMb = DefaultMaxFileSizeMb;
        public int maxPdfSizeMb = DefaultMaxFileSizeMb;

        /// <summary>
        /// Space-separated extension list, each with its leading dot, handed both to the base text
        /// readers and to the enumeration options that decide which files are candidates.
        /// </summary>
        public string textFileExtensions = " .txt .html .htm .c .cpp .h .java .jsp .xml .json .php .properties .pl .plx .log .config .tex .sql .css .py .cs .asp .sh .vb .rb .ts .js .swift .go .kt .groovy .for .t .xaml .csv .tmx .srt .sub .vtt .dfxp .ini .md .adoc .mbox .ahk .xsl .lua .dat .bat .com .vbs .ps1 .linq .ldt .ies .ino .text .url .xhtml .shtm .shtml .htc .htt .wml .wmls .sct .iis .ksh .csh .tcsh .zsh .wsc .aspx .asmx .cc .cxx .def .dsp .idl .m .mak .mk .vcproj .dsw .rgs .wsdl .csproj .vbdproj .vbproj .sln .rc .vdproj .vddproj .vdp .vjsprj .vspscc .vsscc .vssscc .vssettings .vstemplate .el .f .for .f77 .f90 .etx .latex .texi .texinfo .tsv .tab .hh .hpp .hxx .manifest .jav .list .properties .zul .pas .p .xslt .asc .ans .lst .acgi .asax .ascx .asm .axs .odl .wcm .bas .vb .s .src .cfg .dif .awk .dpr .cgi .db .inc .clw .def .int .equ .jrxml .sty .cls .bib .cls .aux .bbl .bst ";

        /// <summary>
        /// Shares the list object App.dicFiles held when this loader was built, so every Clear and
        /// AddRange here is seen through that reference too.
        /// </summary>
        public List<FileData> dicFiles = App.dicFiles;

        protected string elapsedTime = "";

        public FileLoader()
        {
            logFile = Constants.GetLogFilePath();
        }

        /// <summary>
        /// The free limit is not applied through maxFiles; it reaches the loader as IsFreeVersion
        /// plus the 50-file FreeVersionFileLimit on the next load.
        /// </summary>
        public void ApplyLicenseState(bool isFullVersion)
        {
            _isFullVersion = isFullVersion;
            maxFiles = FullVersionMaxFiles;
            isFreeVersionLimitReached = false;
        }

        public void SetCachedFilesLoadedCount(int count)
        {
            // Negative counts clamp to zero, for example -5 gives 0.
            FilesProcessedCount = Math.Max(0, count);
        }

        public void SetCachedFolderState(int cachedFilesCount, int displayedFilesCount, bool maxFilesReached, bool freeVersionLimitReached, string cachedLoadElapsedTime)
        {
            // Takes the larger of the two counts after flooring the cached one at zero, for
            // example cached -3 and displayed 12 give 12, and cached 40 and displayed 12 give 40.
            int loadedWindowCount = Math.Max(Math.Max(0, cachedFilesCount), displayedFilesCount);
            filesCount = loadedWindowCount;
            FilesProcessedCount = loadedWindowCount;
            _maxFilesReached = maxFilesReached ? 1 : 0;
            isFreeVersionLimitReached = freeVersionLimitReached;
            // A null or blank time becomes "0", so ElapsedTime never reports an empty string after
            // a cache restore.
            elapsedTime = string.IsNullOrWhiteSpace(cachedLoadElapsedTime) ? "0" : cachedLoadElapsedTime;
        }

        public void GetAllText(string folderPath, IProgress<int> progress, CancellationToken cancellationToken, IReadOnlyList<FileData>? previousFiles = null)
        {
            // Clearing everything up front means a caller polling the counters during the load
            // never sees figures left over from an earlier folder.
            dicFiles.Clear();
            filesCount = 0; // Reset the count of loaded files at the start of each load operation
            _maxFilesReached = 0;
            isFreeVersionLimitReached = false;
            FilesProcessedCount = 0;
            WasLastLoadCancelled = false;
            elapsedTime = "";

            FolderTextLoader loader = new(CreateReaderRegistry(), LogReadingError, LogMessage);
            FolderLoadResult? result = null;
            // Progress<T> runs this callback through the synchronization context captured here, or
            // the thread pool, so it can run after Load returns; result is assigned only then,
            // which is what lets the guard drop late reports.
            Progress<FolderLoadProgress> loadProgress = new(report =>
            {
                if (result != null)
                {
                    return;
                }

                FilesProcessedCount = report.FilesProcessed;
                filesCount = report.TotalFiles;
                progress?.Report(report.Percent);
            });
            // MaxExtractedTextLength is 20 * 1024 * 1024 = 20,971,520. Previous files are reused
            // only when the list is non-null and has at least one entry.
            result = loader.Load(new FolderLoadOptions
            {
                FolderPath = folderPath,
                MaxFiles = maxFiles,
                IsFreeVersion = !_isFullVersion,
                FreeVersionFileLimit = FreeVersionFileLimit,
                MaxFileSizeMb = maxFileSizeMb,
                FileSizeLimits = new TormeRa.Loading.FileSizeLimitOptions
                {
                    MaxDefaultFileSizeMb = maxFileSizeMb,
                    MaxPdfFileSizeMb = maxPdfSizeMb
                },
                MaxExtractedTextLength = 20 * 1024 * 1024,
                FileEnumerationOptions = CreateFileEnumerationOptions(),
                PreviousFiles = previousFiles,
                ReusePreviousFiles = previousFiles is { Count: > 0 }
            }, loadProgress, cancellationToken);

            filesCount = result.TotalFiles;
            FilesProcessedCount = result.FilesProcessed;
            _maxFilesReached = result.MaxFilesReached ? 1 : 0;
            // The loader's result overwrites every counter set by the progress callback, and a
            // report that arrives after it is ignored, so the final state comes from the result and
            // not from the last progress report, which may lag behind.
            isFreeVersionLimitReached = result.FreeVersionLimitReached;
            WasLastLoadCancelled = result.Cancelled;
            elapsedTime = result.ElapsedTime;
            // Clearing again leaves the list holding only result.Files, even if it was changed
            // while the load ran.
            dicFiles.Clear();
            dicFiles.AddRange(result.Files);
            if (result.StoppedByMemoryLimit)
            {
                LogMessage("File loading stopped because the memory limit was reached.");
            }
            if (_logAllTexts == 1)
            {
                LogResult();
            }

        }

        /// <summary>
        /// Does the same reset, load and copy-back as GetTextForFiles' folder counterpart, but for
        /// explicit paths, and also returns the result. maxPdfPages goes only to the reader
        /// registry, with 0 as the default.
        /// </summary>
        public FolderLoadResult GetTextForFiles(
            IReadOnlyList<string> filePaths,
            IProgress<int>? progress,
            CancellationToken cancellationToken,
            IReadOnlyList<FileData>? previousFiles = null,
            int maxPdfPages = 0)
        {
            dicFiles.Clear();
            filesCount = 0;
            _maxFilesReached = 0;
            isFreeVersionLimitReached = false;
            FilesProcessedCount = 0;
            WasLastLoadCancelled = false;
            elapsedTime = "";

            FileEnumerationOptions options = CreateFileEnumerationOptions();
            HashSet<string> extensionSet = options.BuildExtensionSet();
            // Drops blank, missing and unsupported-extension paths, then removes duplicates
            // ignoring case and keeps the first spelling, for example ["a.TXT", "A.txt", ""]
            // becomes ["a.TXT"] when text files are enabled.
            List<string> candidatePaths = (filePaths ?? Array.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path)
                    && File.Exists(path)
                    && FileExtensionMatcher.ContainsExtension(extensionSet, Path.GetExtension(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            FolderTextLoader loader = new(CreateReaderRegistry(maxPdfPages), LogReadingError, LogMessage);
            FolderLoadResult? result = null;
            Progress<FolderLoadProgress> loadProgress = new(report =>
            {
                if (result != null)
                {
                    return;
                }

                FilesProcessedCount = report.FilesProcessed;
                filesCount = report.TotalFiles;
                progress?.Report(report.Percent);
            });
            // No FolderPath is set here because the loader receives the already filtered paths
            // directly.
            result = loader.LoadFiles(candidatePaths, new FolderLoadOptions
            {
                MaxFiles = maxFiles,
                IsFreeVersion = !_isFullVersion,
                FreeVersionFileLimit = FreeVersionFileLimit,
                MaxFileSizeMb = maxFileSizeMb,
                FileSizeLimits = new TormeRa.Loading.FileSizeLimitOptions
                {
                    MaxDefaultFileSizeMb = maxFileSizeMb,
                    MaxPdfFileSizeMb = maxPdfSizeMb
                },
                MaxExtractedTextLength = 20 * 1024 * 1024,
                FileEnumerationOptions = options,
                PreviousFiles = previousFiles,
                ReusePreviousFiles = previousFiles is { Count: > 0 }
            }, loadProgress, cancellationToken);

            filesCount = result.TotalFiles;
            FilesProcessedCount = result.FilesProcessed;
            _maxFilesReached = result.MaxFilesReached ? 1 : 0;
            isFreeVersionLimitReached = result.FreeVersionLimitReached;
            WasLastLoadCancelled = result.Cancelled;
            elapsedTime = result.ElapsedTime;
            dicFiles.Clear();
            dicFiles.AddRange(result.Files);
            if (result.StoppedByMemoryLimit)
            {
                LogMessage("Indexed candidate loading stopped because the memory limit was reached.");
            }
            return result;
        }

        /// <summary>
        /// Applies the same filter as GetTextForFiles without touching any counters or the file
        /// list, so callers can check paths before a load.
        /// </summary>
        public IReadOnlyList<string> FilterSupportedFilePaths(IEnumerable<string>? filePaths)
        {
            FileEnumerationOptions options = CreateFileEnumerationOptions();
            HashSet<string> extensionSet = options.BuildExtensionSet();
            return (filePaths ?? Enumerable.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path)
                    && File.Exists(path)
                    && FileExtensionMatcher.ContainsExtension(extensionSet, Path.GetExtension(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Built afresh for each load, so readers always see the current extension list and size
        /// caps. The base readers get the fixed 100 MB default rather than maxFileSizeMb.
        /// </summary>
        private FileReaderRegistry CreateReaderRegistry(int maxPdfPages = 0)
        {
            var readers = CommonFileReaderFactory.CreateBaseReaders(
                textFileExtensions,
                DefaultMaxFileSizeMb,
                LogReadingError,
                LogMessage,
                maxPdfPages);

            var legacyDocReader = new LegacyDocFileReader(LogReadingError, maxFileSizeMb, 20 * 1024 * 1024);
            var powerPointReader = new PowerPointBinaryReader(LogReadingError);

            readers.Add(new WpdPlainTextReader(LogReadingError));
            readers.Add(legacyDocReader);
            readers.Add(powerPointReader);
            // The WPS Office reader receives the same legacy .doc and PowerPoint instances added
            // above, so one reader object serves both registrations.
            readers.Add(CommonFileReaderFactory.CreateWpsOfficeReader(LogReadingError, legacyDocReader, powerPointReader));

            return new FileReaderRegistry(readers);
        }

        /// <summary>
        /// Copies the per-format include flags into a new TormeRa options object at the moment of
        /// the call, so changing a flag affects only later loads and filters.
        /// </summary>
        private FileEnumerationOptions CreateFileEnumerationOptions()
        {
            return new FileEnumerationOptions
            {
                IncludeSubfolders = includeSubfolders,
                IncludeText = includeTextFiles,
                IncludeRtf = includeRtfFiles,
                IncludeDoc = includeDocFiles,
                IncludeDocx = includeDocxFiles,
                IncludeXls = includeXlsFiles,
                IncludeXlsx = includeXlsxFiles,
                IncludePpt = includePptFiles,
                IncludePptx = includePptxFiles,
                IncludeOdt = includeOdtFiles,
                IncludeOds = includeOdsFiles,
                IncludeWpd = includeWpdFiles,
                IncludePdf = includePdfFiles,
                IncludeEmailFiles = includeEmailFiles,
                IncludeEpub = includeEpubFiles,
                IncludeWpsWriter = includeWpsWriterFiles,
                IncludeWpsSpreadsheet = includeWpsSpreadsheetFiles,
                IncludeWpsPresentation = includeWpsPresentationFiles,
                IncludeOfd = includeOfdFiles,
                IncludeXmind = includeXmindFiles,
                IncludeCnki = includeCnkiFiles,
                IncludeAudio = includeAudioFiles,
                IncludeVideo = includeVideoFiles,
                IncludeImage = includeImageFiles,
                TextFileExtensions = textFileExtensions
            };
        }
        /// <summary>
        /// Writes each loaded file's path followed by its full extracted text, with a separator
        /// line after each file.
        /// </summary>
        private void LogResult()
        {
            foreach (var fileData in dicFiles)
            {
                LogToFile(fileData.filePath + "\r\n" + fileData.fileContent);
                LogToFile("\n=================================\n");
            }

        }

        private void LogReadingError(string filePath, string errorMessage)
        {
            LogToFile(GetCurrentTimeString() + " Error reading file " + filePath + ": " + errorMessage);
        }

        private void LogMessage(string message)
        {
            LogToFile(GetCurrentTimeString() + " " + message);
        }

        /// <summary>
        /// Uses local time in month/day/year 24-hour form, for example 03/07/2024 14:05:09.
        /// </summary>
        private static string GetCurrentTimeString()
        {
            return DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Opens, appends one UTF-8 line and closes the file on every call, creating the folder
        /// first when the path has one. Any failure, such as a null or unwritable path, is
        /// swallowed so logging can never abort a load.
        /// </summary>
        private void LogToFile(string logText)
        {
            try
            {
                string? logDirectory = Path.GetDirectoryName(logFile);
                if (!string.IsNullOrWhiteSpace(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                using var writer = new StreamWriter(new FileStream(logFile, FileMode.Append, FileAccess.Write), Encoding.UTF8);
                writer.WriteLine("{0}", logText);
            }
            catch
            {
            }
        }

    }
}
