/*
 * Extracts plain text from .pptx presentations with the Open XML SDK. ReadText wraps ReadPptx and
 * turns any exception into a call to the error callback plus a null result. ReadPptx walks the
 * slide ID list in order and writes, for each slide, a numbered header, its shape paragraphs, then
 * its table rows. A second pass over the same list appends every slide's speaker notes after all
 * slide text. GetDrawingParagraphText supplies the text of each paragraph to both passes.
 */
using System;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace TormeRa.Readers;

public class OpenXmlPresentationReader : IFileReader
{
    /// <summary>
    /// Receives the file path and the exception message; may be null, in which case failures are
    /// dropped without a report.
    /// </summary>
    private readonly Action<string, string> _logError;

    public OpenXmlPresentationReader(Action<string, string> logError)
    {
        _logError = logError;
    }

    /// <summary>
    /// The extension is expected without its dot: "PPTX" matches, ".pptx" does not.
    /// </summary>
    public bool CanRead(string fileExtension) => string.Equals(fileExtension, "pptx", StringComparison.OrdinalIgnoreCase);
    public string ReadText(string filePath)
    {
        try
        {
            return ReadPptx(filePath);
        }
        catch (Exception ex)
        {
            _logError?.Invoke(filePath, ex.Message);
            // Null marks a failed read, while a readable file with no slides yields an empty
            // string.
            return null;
        }
    }

    private static string ReadPptx(string filePath)
    {
        var textBuilder = new StringBuilder();
        using (var presentationDocument = PresentationDocument.Open(filePath, false))
        {
            var presentationPart = presentationDocument.PresentationPart;
            if (presentationPart == null) return string.Empty;

            var slideIdList = presentationPart.Presentation?.SlideIdList?.ChildElements;
            if (slideIdList == null) return string.Empty;

            // Advanced only for entries that resolve to a slide with content, so skipped entries
            // leave no gaps in the numbering.
            int slideNumber = 1;
            foreach (var item in slideIdList.Value)
            {
                if (item is not SlideId slideId) continue;

                var relationshipId = slideId.RelationshipId;
                var slidePart = presentationPart.GetPartById(relationshipId!) as SlidePart;
                if (slidePart?.Slide == null) continue;

                textBuilder.AppendLine($"--- Slide {slideNumber} ---");

                // Descendants also reaches shapes nested inside group shapes.
                var shapes = slidePart.Slide.Descendants<DocumentFormat.OpenXml.Presentation.Shape>();
                foreach (var shape in shapes)
                {
                    var textBody = shape.TextBody;
                    if (textBody == null) continue;

                    var paragraphs = textBody.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>();
                    foreach (var paragraph in paragraphs)
                    {
                        var paraText = GetDrawingParagraphText(paragraph);
                        if (!string.IsNullOrWhiteSpace(paraText))
                        {
                            textBuilder.AppendLine(paraText);
                        }
                    }
                }
                
                // Read tables
                var tables = slidePart.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Table>();
                // Tables sit in graphic frames rather than in Shape elements, so the shape pass
                // above never sees their text.
                foreach (var table in tables)
                {
                    var rows = table.Descendants<DocumentFormat.OpenXml.Drawing.TableRow>();
                    foreach (var row in rows)
                    {
                        var cells = row.Descendants<DocumentFormat.OpenXml.Drawing.TableCell>();
                        var rowText = new System.Collections.Generic.List<string>();
                        foreach (var cell in cells)
                        {
                            var cellParagraphs = cell.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>();
                            // A cell's paragraphs are joined by single spaces and trimmed, so
                            // paragraphs "A" and "B" become "A B".
                            var cellTextBuilder = new StringBuilder();
                            foreach(var cp in cellParagraphs)
                            {
                                cellTextBuilder.Append(GetDrawingParagraphText(cp));
                                cellTextBuilder.Append(" ");
                            }
                            rowText.Add(cellTextBuilder.ToString().Trim());
                        }
                        // Blank cells are kept as empty columns so that tabs hold column
                        // positions: cells "x", "", "y" give "x\t\ty". A row whose cells are all
                        // blank is skipped.
                        if (rowText.Exists(cellText => !string.IsNullOrWhiteSpace(cellText)))
                        {
                            textBuilder.AppendLine(string.Join("\t", rowText));
                        }
                    }
                }
                
                // A blank line separates one slide's block from the next.
                textBuilder.AppendLine();
                slideNumber++;
            }
            
            // Read notes, appended at the end
            foreach (var item in slideIdList.Value)
            {
                // Notes carry no slide header, so they cannot be matched to their slides in the
                // output.
                if (item is not SlideId slideId) continue;

                var relationshipId = slideId.RelationshipId;
                var slidePart = presentationPart.GetPartById(relationshipId!) as SlidePart;
                if (slidePart?.NotesSlidePart?.NotesSlide != null)
                {
                    var paragraphs = slidePart.NotesSlidePart.NotesSlide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>();
                    foreach (var paragraph in paragraphs)
                    {
                        var paraText = GetDrawingParagraphText(paragraph);
                        if (!string.IsNullOrWhiteSpace(paraText))
                        {
                            textBuilder.AppendLine(paraText);
                        }
                    }
                }
            }
        }
        // Trimming removes the blank line left after the last slide and any trailing newline.
        return textBuilder.ToString().Trim();
    }
    
    private static string GetDrawingParagraphText(DocumentFormat.OpenXml.Drawing.Paragraph paragraph)
    {
        var textBuilder = new StringBuilder();
        // Only runs contribute text, and they are joined with no separator, so text on either side
        // of a line break runs together.
        foreach (var run in paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Run>())
        {
            var text = run.GetFirstChild<DocumentFormat.OpenXml.Drawing.Text>();
            if (text != null)
            {
                textBuilder.Append(text.Text);
            }
        }
        return textBuilder.ToString();
    }
}
