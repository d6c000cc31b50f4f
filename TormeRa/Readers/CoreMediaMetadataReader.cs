/*
 * Turns media file tags into one searchable string of "Label: value; " pairs, choosing the
 * extractor by extension. The three extension sets are parsed once in the constructor, and CanRead
 * answers from them. ReadText sends audio and video files to TagLib and image files to
 * MetadataExtractor. Every exception from either path is caught in ReadText and reported through
 * the optional callback, so that file yields null, as does a file whose tags give no text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Iptc;
using MetadataExtractor.Formats.Png;
using MetadataExtractor.Formats.Xmp;
using TagLib;

namespace TormeRa.Readers
{
    public class CoreMediaMetadataReader : IFileReader
    {
        private readonly HashSet<string> _audioExtensions;
        private readonly HashSet<string> _videoExtensions;
        private readonly HashSet<string> _imageExtensions;
        /// <summary>
        /// Optional; it is called with the file path and the exception message, and it is skipped
        /// when null because it is invoked through ?.Invoke.
        /// </summary>
        private readonly Action<string, string> _logError;

        public CoreMediaMetadataReader(string audioExtensions, string videoExtensions,
            string imageExtensions, Action<string, string> logError)
        {
            _audioExtensions = FileExtensionMatcher.ParseExtensions(audioExtensions);
            _videoExtensions = FileExtensionMatcher.ParseExtensions(videoExtensions);
            _imageExtensions = FileExtensionMatcher.ParseExtensions(imageExtensions);
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return FileExtensionMatcher.ContainsExtension(_audioExtensions, fileExtension) ||
                   FileExtensionMatcher.ContainsExtension(_videoExtensions, fileExtension) ||
                   FileExtensionMatcher.ContainsExtension(_imageExtensions, fileExtension);
        }

        public string ReadText(string filePath)
        {
            var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
            try
            {
                // Audio and video are tested before images, so an extension listed in both kinds
                // of set is read with TagLib; an extension in no set falls through to the null
                // return.
                if (FileExtensionMatcher.ContainsExtension(_audioExtensions, ext) || FileExtensionMatcher.ContainsExtension(_videoExtensions, ext))
                {
                    return ReadAudioVideoMetadata(filePath);
                }
                if (FileExtensionMatcher.ContainsExtension(_imageExtensions, ext))
                {
                    return ReadImageMetadata(filePath);
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads the common tag fields in a fixed order into text such as "Album: A; Title: T;
        /// Track: 3; ", keeping the trailing separator, and returns null when every field is empty.
        /// </summary>
        private static string ReadAudioVideoMetadata(string filePath)
        {
            var sb = new StringBuilder();
            using (var tagFile = TagLib.File.Create(filePath))
            {
                Add(sb, "Album", tagFile.Tag.Album);
                // Join turns a null or empty array into null, so Add drops the label instead of
                // writing "Artists: ".
                Add(sb, "Artists", Join(tagFile.Tag.AlbumArtists));
                Add(sb, "Performers", Join(tagFile.Tag.Performers));
                Add(sb, "Genres", Join(tagFile.Tag.Genres));
                Add(sb, "Publisher", tagFile.Tag.Publisher);
                Add(sb, "Title", tagFile.Tag.Title);
                // A track or year of 0 is treated as absent rather than printed as "Track: 0".
                Add(sb, "Track", tagFile.Tag.Track == 0u ? null : tagFile.Tag.Track.ToString());
                Add(sb, "Year", tagFile.Tag.Year == 0u ? null : tagFile.Tag.Year.ToString());
                Add(sb, "Comment", tagFile.Tag.Comment);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Gathers labelled values from XMP, IPTC, Exif and PNG directories, then unlabelled
        /// descriptions from every other directory, in that order. AddUnique suppresses repeats
        /// across all sections, so a title found in both XMP and IPTC appears once.
        /// </summary>
        private static string ReadImageMetadata(string filePath)
        {
            var directories = ImageMetadataReader.ReadMetadata(filePath);
            var sb = new StringBuilder();
            // Keys are the full emitted strings compared ignoring case, so "Title: Sunset" and
            // "title: SUNSET" count as one. One value under two labels, such as Author and Artist,
            // is still written twice.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddUnique(string label, string value)
            {
                // Blank values never reach the output, and neither does the literal "x-default" in
                // any case or with padding.
                if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("x-default", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                string content = string.IsNullOrEmpty(label) ? value : label + ": " + value;
                if (added.Add(content))
                {
                    sb.Append(content).Append("; ");
                }
            }

            // 1. XMP Directory
            foreach (var d in directories.OfType<XmpDirectory>())
            {
                var xmp = d.XmpMeta;
                if (xmp != null)
                {
                    foreach (var prop in xmp.Properties)
                    {
                        var value = prop.Value;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Namespace and path are joined and lowercased so that one substring
                            // test covers both; a path such as "dc:title[1]" matches "dc:title".
                            string propName = (prop.Namespace + prop.Path).ToLowerInvariant();
                            // Branch order matters: "creatortool" is tested before "creator", so
                            // "xmp:CreatorTool" is labelled Software rather than Author. A
                            // property that matches no branch is still kept, without a label.
                            if (propName.Contains("dc:title")) AddUnique("Title", value);
                            else if (propName.Contains("dc:description")) AddUnique("Description", value);
                            else if (propName.Contains("dc:subject") || propName.Contains("keyword")) AddUnique("Keywords", value);
                            else if (propName.Contains("creatortool")) AddUnique("Software", value);
                            else if (propName.Contains("creator") || propName.Contains("author")) AddUnique("Author", value);
                            else if (propName.Contains("rights") || propName.Contains("copyright")) AddUnique("Copyright", value);
                            else AddUnique(null, value);
                        }
                    }
                }
            }

            // 2. IPTC Directory
            var iptc = directories.OfType<IptcDirectory>().FirstOrDefault();
            if (iptc != null)
            {
                AddUnique("Title", iptc.GetDescription(IptcDirectory.TagObjectName));
                AddUnique("Description", iptc.GetDescription(IptcDirectory.TagCaption));
                AddUnique("Keywords", iptc.GetDescription(IptcDirectory.TagKeywords));
                AddUnique("Author", iptc.GetDescription(IptcDirectory.TagByLine));
                AddUnique("Copyright", iptc.GetDescription(IptcDirectory.TagCopyrightNotice));
                AddUnique("Headline", iptc.GetDescription(IptcDirectory.TagHeadline));
            }

            // 3. Exif Directories
            var exif0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            // Only the first directory of each of these types is read, but step 5 skips every
            // directory of these types, so a second Exif SubIFD contributes nothing.
            var exifSub = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exif0 != null)
            {
                AddUnique("CameraMake", exif0.GetDescription(ExifDirectoryBase.TagMake));
                AddUnique("CameraModel", exif0.GetDescription(ExifDirectoryBase.TagModel));
                AddUnique("Software", exif0.GetDescription(ExifDirectoryBase.TagSoftware));
                AddUnique("ImageDesc", exif0.GetDescription(ExifDirectoryBase.TagImageDescription));
                AddUnique("Artist", exif0.GetDescription(ExifDirectoryBase.TagArtist));
                AddUnique("Copyright", exif0.GetDescription(ExifDirectoryBase.TagCopyright));
            }
            if (exifSub != null)
            {
                AddUnique("DateTaken", exifSub.GetDescription(ExifDirectoryBase.TagDateTimeOriginal));
                AddUnique("ISO", exifSub.GetDescription(ExifDirectoryBase.TagIsoEquivalent));
                AddUnique("FNumber", exifSub.GetDescription(ExifDirectoryBase.TagFNumber));
                AddUnique("Exposure", exifSub.GetDescription(ExifDirectoryBase.TagExposureTime));
                AddUnique("FocalLen", exifSub.GetDescription(ExifDirectoryBase.TagFocalLength));
            }

            // 4. PNG Tags
            var png = directories.OfType<PngDirectory>().FirstOrDefault();
            if (png != null)
            {
                AddUnique("Image Width", png.GetDescription(PngDirectory.TagImageWidth));
                AddUnique("Image Height", png.GetDescription(PngDirectory.TagImageHeight));
            }

            // 5. All other directories (e.g. HEIF, JPEG, JFIF)
            foreach (var dir in directories)
            {
                if (dir is XmpDirectory || dir is IptcDirectory || dir is ExifIfd0Directory || dir is ExifSubIfdDirectory || dir is PngDirectory)
                    continue;

                foreach (var tag in dir.Tags)
                {
                    var desc = tag.Description;
                    // Generic tags are kept only when their description has at most 300 characters
                    // and at least one letter, so a bare number such as "72" is dropped while "72
                    // dots per inch" is kept.
                    if (!string.IsNullOrWhiteSpace(desc) && desc.Length <= 300 && desc.Any(char.IsLetter))
                    {
                        AddUnique(null, desc);
                    }
                }
            }

            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Unlike AddUnique, this does no de-duplication; it only skips null or whitespace values.
        /// </summary>
        private static void Add(StringBuilder sb, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                sb.Append(label).Append(": ").Append(value).Append("; ");
            }
        }

        private static string Join(string[] values)
        {
            return values == null || values.Length == 0 ? null : string.Join(", ", values);
        }
    }
}
