/*
 * Holds one on/off flag per file format plus optional custom extension lists, and turns them into
 * the extensions a search should match. BuildExtensionsFilter reads the current property values on
 * every call and joins the selected groups into one space-separated string. BuildExtensionSet
 * passes that string to FileExtensionMatcher.ParseExtensions. Nothing is cached, so callers can
 * change flags or lists between calls and the next build reflects them.
 */
using System.Collections.Generic;
using System.Text;

namespace TormeRa
{
        /// <summary>
        /// Describes which file types to search; every flag defaults to false, so a new instance
        /// selects no files.
        /// </summary>
        public class FileEnumerationOptions
        {
            public bool IncludeSubfolders { get; set; }
            public bool IncludeText { get; set; }
            public bool IncludeRtf { get; set; }
            public bool IncludePdf { get; set; }
            public bool IncludeDoc { get; set; }
            public bool IncludeDocx { get; set; }
            public bool IncludeXls { get; set; }
            public bool IncludeXlsx { get; set; }
            public bool IncludePpt { get; set; }
            public bool IncludePptx { get; set; }
            public bool IncludeOdt { get; set; }
            public bool IncludeEmailFiles { get; set; }
            public bool IncludeWpd { get; set; }
            public bool IncludeOds { get; set; }
            public bool IncludeEpub { get; set; }
            public bool IncludeWpsWriter { get; set; }
            public bool IncludeWpsSpreadsheet { get; set; }
            public bool IncludeWpsPresentation { get; set; }
            public bool IncludeOfd { get; set; }
            public bool IncludeXmind { get; set; }
            public bool IncludeCnki { get; set; }
            public bool IncludeAudio { get; set; }
            public bool IncludeVideo { get; set; }
            public bool IncludeImage { get; set; }
            /// <summary>
            /// A non-null custom list replaces its default group completely and is appended
            /// verbatim. The text list needs a trailing space, because ".mht" follows it directly.
            /// For example, a list of ".abc" would produce ".abc.mht .mhtml ".
            /// </summary>
            public string TextFileExtensions { get; set; }
            public string AudioFileExtensions { get; set; }
            public string VideoFileExtensions { get; set; }
            public string ImageFileExtensions { get; set; }

            /// <summary>The audio, video and image lists used while no custom list is set.</summary>
            public const string DefaultAudioFileExtensions = " .aa .aax .aac .aiff .ape .dsf .flac .m4a .m4b .m4p .mp3 .mpc .mpp .ogg .oga .wav .wma .wv .webm ";
            /// <summary>
            /// ".m4p" appears in both the audio and video defaults. With both groups on it appears
            /// twice in the filter string but once in the set.
            /// </summary>
            public const string DefaultVideoFileExtensions = " .mkv .ogv .avi .wmv .asf .mp4 .m4p .m4v .mpeg .mpg .mpe .mpv .mpg .m2v ";
            public const string DefaultImageFileExtensions = " .jpg .jpeg .jpe .jfif .png .gif .bmp .tif .tiff .webp .ico .psd .pcx .cr2 .nef .arw .rw2 ";

            /// <summary>
            /// Builds a space-separated extension list such as " .txt .html .pdf "; leading and
            /// trailing spaces keep the tokens separable when groups are concatenated.
            /// </summary>
            public string BuildExtensionsFilter()
            {
                // If every Include flag is false, nothing is appended and the method returns an
                // empty string.
                var filterExtensions = new StringBuilder();

                // A null custom list falls back to these defaults; an empty string yields no text
                // extensions at all.
                var textFileExtensions = TextFileExtensions ?? " .txt .html .htm .c .cpp .h .java .jsp .xml .json .php .properties .pl .plx .log .config .tex .sql .css .py .cs .asp .sh .vb .rb .ts .js .swift .go .kt .groovy .for .t .xaml .csv .tmx .srt .sub .vtt .dfxp .ini .md .adoc .mbox .ahk .xsl .lua .dat .bat .com .vbs .ps1 .linq .ldt .ies .ino .text .url .xhtml .shtm .shtml .htc .htt .wml .wmls .sct .iis .ksh .csh .tcsh .zsh .wsc .aspx .asmx .cc .cxx .def .dsp .idl .m .mak .mk .vcproj .dsw .rgs .wsdl .csproj .vbdproj .vbproj .sln .rc .vdproj .vddproj .vdp .vjsprj .vspscc .vsscc .vssscc .vssettings .vstemplate .el .f .for .f77 .f90 .etx .latex .texi .texinfo .tsv .tab .hh .hpp .hxx .manifest .jav .list .properties .zul .pas .p .xslt .asc .ans .lst .acgi .asax .ascx .asm .axs .odl .wcm .bas .vb .s .src .cfg .dif .awk .dpr .cgi .db .inc .clw .def .int .equ .jrxml .sty .cls .bib .cls .aux .bbl .bst ";
                // Audio, video and image follow the same rule as text. Null selects the matching
                // Default constant, while an empty string leaves that group empty even when its
                // flag is true.
                var audioFileExtensions = AudioFileExtensions ?? DefaultAudioFileExtensions;
                var videoFileExtensions = VideoFileExtensions ?? DefaultVideoFileExtensions;
                var imageFileExtensions = ImageFileExtensions ?? DefaultImageFileExtensions;

                // MHT files are added with the text group even when a custom text list replaces
                // the defaults.
                if (IncludeText)
                    filterExtensions.Append(textFileExtensions).Append(".mht .mhtml ");

                // Each fixed group ends with a space, so the next group can be appended without a
                // separator. For example, with only IncludeRtf and IncludePdf set, the result is
                // ".rtf .pdf ". These groups have no custom-list property, so their extensions can
                // only be changed here.
                if (IncludeRtf)
                    filterExtensions.Append(".rtf ");

                if (IncludePdf)
                    filterExtensions.Append(".pdf ");

                if (IncludeDoc)
                    filterExtensions.Append(".doc ");

                // Turning on IncludeDocx also matches macro-enabled ".docm" files. IncludeXlsx
                // likewise adds ".xlsm".
                if (IncludeDocx)
                    filterExtensions.Append(".docx .docm ");

                if (IncludeXls)
                    filterExtensions.Append(".xls ");

                if (IncludeXlsx)
                    filterExtensions.Append(".xlsx .xlsm ");

                if (IncludePpt)
                    filterExtensions.Append(".ppt ");

                if (IncludePptx)
                    filterExtensions.Append(".pptx ");

                if (IncludeOdt)
                    filterExtensions.Append(".odt ");

                if (IncludeEmailFiles)
                    filterExtensions.Append(".eml .msg ");

                if (IncludeWpd)
                    filterExtensions.Append(".wpd ");

                if (IncludeOds)
                    filterExtensions.Append(".ods ");

                if (IncludeEpub)
                    filterExtensions.Append(".epub ");

                if (IncludeWpsWriter)
                    filterExtensions.Append(".wps .wpt ");

                if (IncludeWpsSpreadsheet)
                    filterExtensions.Append(".et .ett ");

                if (IncludeWpsPresentation)
                    filterExtensions.Append(".dps .dpt ");

                if (IncludeOfd)
                    filterExtensions.Append(".ofd ");

                if (IncludeXmind)
                    filterExtensions.Append(".xmind ");

                if (IncludeCnki)
                    filterExtensions.Append(".caj .kdh .nh ");

                // The default media lists begin with a space, so joining them after a group that
                // ends in a space leaves a double space. Token splitting has to tolerate runs of
                // spaces.
                if (IncludeAudio)
                    filterExtensions.Append(audioFileExtensions);

                if (IncludeVideo)
                    filterExtensions.Append(videoFileExtensions);

                if (IncludeImage)
                    filterExtensions.Append(imageFileExtensions);

                // Tokens appear in the order the flags are checked: text first, then documents,
                // then audio, video and image.
                return filterExtensions.ToString();
            }

            /// <summary>
            /// Duplicates in the lists, such as ".for" twice, collapse here because the result is a
            /// set.
            /// </summary>
            public HashSet<string> BuildExtensionSet()
            {
                // The filter string is rebuilt on every call, so the set always matches the
                // current flags and lists.
                return FileExtensionMatcher.ParseExtensions(BuildExtensionsFilter());
            }
        }
    }
