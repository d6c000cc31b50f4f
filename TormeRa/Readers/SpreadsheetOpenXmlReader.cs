/*
 * Opens a workbook read-only, loads its shared-string table once into an array and writes the
 * sheets in workbook order: a name line, then one tab-joined line per row that has a non-empty
 * cell. CellText resolves each cell against that one array. A workbook without a sheet list gives
 * an empty string; an exception is logged and gives null.
 */
using System;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads OpenXml workbooks (.xlsx, .xlsm): each sheet's name, then its rows with the cells
    /// separated by tabs. Shared and inline strings are resolved; formulas give their cached value.
    /// </summary>
    public class SpreadsheetOpenXmlReader : IFileReader
    {
        private readonly Action<string, string> _logError;

        public SpreadsheetOpenXmlReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension == "xlsx" || fileExtension == "xlsm";
        }

        public string ReadText(string filePath)
        {
            try
            {
                using (var document = SpreadsheetDocument.Open(filePath, false))
                {
                    var workbookPart = document.WorkbookPart;
                    var sheets = workbookPart?.Workbook?.Sheets?.Elements<Sheet>();
                    if (sheets == null)
                    {
                        return string.Empty;
                    }

                    // Without a shared-string table every shared-string cell resolves to null and
                    // is dropped.
                    var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable?
                        .Elements<SharedStringItem>().Select(item => item.InnerText).ToArray() ?? Array.Empty<string>();
                    var text = new StringBuilder();
                    foreach (var sheet in sheets)
                    {
                        // The name line is written even for a sheet whose part is missing or has
                        // no rows.
                        text.AppendLine(sheet.Name?.Value);
                        // Sheets whose part is not a worksheet, such as chart sheets, keep only
                        // their name line.
                        if (sheet.Id?.Value == null || !(workbookPart.GetPartById(sheet.Id.Value) is WorksheetPart worksheetPart))
                        {
                            continue;
                        }

                        foreach (var row in worksheetPart.Worksheet.Descendants<Row>())
                        {
                            // Empty cells are dropped rather than kept as empty columns: A1 "x",
                            // B1 empty and C1 "y" give "x\ty".
                            var cells = row.Elements<Cell>().Select(cell => CellText(cell, sharedStrings))
                                .Where(value => !string.IsNullOrEmpty(value)).ToList();
                            if (cells.Count > 0)
                            {
                                text.AppendLine(string.Join("\t", cells));
                            }
                        }
                    }

                    return text.ToString().Trim();
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }

        private static string CellText(Cell cell, string[] sharedStrings)
        {
            if (cell.DataType?.Value == CellValues.InlineString)
            {
                return cell.InlineString?.InnerText;
            }

            var value = cell.CellValue?.Text;
            if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(value, out int index))
            {
                // An out-of-range index gives null, so the cell is dropped; a non-numeric value
                // falls through and is returned as it stands.
                return index >= 0 && index < sharedStrings.Length ? sharedStrings[index] : null;
            }

            // Numbers, booleans and formula results are returned as their stored text, e.g. a
            // boolean as 1 or 0.
            return value;
        }
    }
}
